/*
 * Fixed identifiers the package looks up: the solution item, its installer, the MSI product code
 * behind the install path, and the saved settings item.
 */
using System;

namespace Brareza.ITAnalyticsServiceDesk.Constants
{
	public class Guids
	{
		public Guids()
		{
		}

		// constants
		public static readonly Guid Product = new Guid("f534e908-5c3b-43e9-84a5-1b391868530c");
		public static readonly Guid ProductInstall = new Guid("738e83d9-dad8-4b89-8e69-099cd819aa54");
		public static readonly Guid MsiProductCode = new Guid("d703acd8-0c89-49dd-ad48-ae3b0d56381c");
		public static readonly Guid ServiceDeskSettings = new Guid("9f832597-cbef-4398-b2b1-fb36fc5bf70a");

	}
}
