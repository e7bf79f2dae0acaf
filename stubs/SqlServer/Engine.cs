// Stand-in for the platform's database server: in-memory databases seeded from a plain data
// file, linked servers, procedures and views, and the statement forms that the pack sends.
// Any other statement gets an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
	public class SqlError : Exception
	{
		public int Number { get; private set; }

		public SqlError(int number, string message) : base(message) { Number = number; }
	}

	public class Result
	{
		public string[] Columns;
		public List<string[]> Rows = new List<string[]>();
	}

	public class Table
	{
		public string Schema, Name;
		public string[] Columns;
		public List<string[]> Rows = new List<string[]>();
	}

	public class Database
	{
		public string Name, Login, Password;
		public List<Table> Tables = new List<Table>();
		public Dictionary<string, string> Views = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, string> Procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	public class LinkedServer
	{
		public string Name, Product, Provider, DataSource, Location, ProviderString, Catalog, User, Password;
	}

	public class Session
	{
		public string Database;
	}

	public class Engine
	{
		private readonly object sync = new object();
		private readonly int port;
		private readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, LinkedServer> linked = new Dictionary<string, LinkedServer>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Reads the seed: tab-separated lines "database NAME LOGIN PASSWORD",
		/// "table SCHEMA NAME COLUMN..." and "row VALUE...", each under the one before it.
		/// </summary>
		public Engine(int port, string seedFile)
		{
			this.port = port;
			Database database = null;
			Table table = null;
			foreach (string line in File.ReadAllLines(seedFile).Where(l => l.Length > 0 && !l.StartsWith("#")))
			{
				string[] f = line.Split('\t');
				if (f[0] == "database") databases[f[1]] = database = new Database { Name = f[1], Login = f[2], Password = f[3] };
				else if (f[0] == "table") database.Tables.Add(table = new Table { Schema = f[1], Name = f[2], Columns = f.Skip(3).ToArray() });
				else table.Rows.Add(f.Skip(1).ToArray());
			}
		}

		public Session Login(string user, string password, string database)
		{
			// An empty database name picks the first database whose login matches the user, where
			// SQL Server would open the login's default database.
			Database db = database.Length == 0 ? databases.Values.FirstOrDefault(d => d.Login == user) : Find(database);
			if (db == null || db.Login != user || db.Password != password)
			{
				throw new SqlError(18456, "Login failed for user '" + user + "'.");
			}
			return new Session { Database = db.Name };
		}

		private Database Find(string name)
		{
			Database db;
			return databases.TryGetValue(name, out db) ? db : null;
		}

		public List<Result> Run(Session session, string sql, Dictionary<string, string> variables)
		{
			lock (sync)
			{
				return new Batch(this, Find(session.Database), sql, variables).Run();
			}
		}

		/// <summary>
		/// Runs a system procedure, or a procedure of the session's database.
		/// </summary>
		public List<Result> Call(Session session, string name, Dictionary<string, string> p)
		{
			lock (sync)
			{
				return Call(Find(session.Database), name, p);
			}
		}

		internal List<Result> Call(Database db, string name, Dictionary<string, string> p)
		{
			Func<string, string> arg = key => { string v; return p.TryGetValue(key, out v) ? v : null; };
			List<Result> results = new List<Result>();
			switch (name.ToLowerInvariant())
			{
				case "sp_addlinkedserver":
					if (linked.ContainsKey(arg("@server"))) throw new SqlError(15028, "The server '" + arg("@server") + "' already exists.");
					linked[arg("@server")] = new LinkedServer { Name = arg("@server"), Product = arg("@srvproduct"), Provider = arg("@provider"), DataSource = arg("@datasrc"), Location = arg("@location"), ProviderString = arg("@provstr"), Catalog = arg("@catalog") };
					break;
				// @useself and @locallogin are not read: the remote user and password become the
				// server's only login, whereas SQL Server defaults @useself to TRUE and keeps one
				// mapping per local login.
				case "sp_addlinkedsrvlogin":
					LinkedServer login = Server(arg("@rmtsrvname"));
					login.User = arg("@rmtuser");
					login.Password = arg("@rmtpassword");
					break;
				case "sp_droplinkedsrvlogin":
					LinkedServer dropped = Server(arg("@rmtsrvname"));
					dropped.User = dropped.Password = null;
					break;
				// The server is removed even while a login is still mapped to it, where SQL Server
				// refuses unless @droplogins is 'droplogins'.
				case "sp_dropserver":
					linked.Remove(Server(arg("@server")).Name);
					break;
				case "sp_testlinkedserver":
					Reach(arg("@servername"), null);
					break;
				case "sp_linkedservers":
					Result servers = new Result { Columns = new[] { "SRV_NAME", "SRV_PROVIDERNAME", "SRV_PRODUCT", "SRV_DATASOURCE", "SRV_PROVIDERSTRING", "SRV_LOCATION", "SRV_CAT" } };
					servers.Rows.AddRange(linked.Values.Select(s => new[] { s.Name, s.Provider, s.Product, s.DataSource, s.ProviderString, s.Location, s.Catalog }));
					results.Add(servers);
					break;
				default:
					string body;
					if (!db.Procedures.TryGetValue(name, out body)) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
					results.AddRange(new Batch(this, db, body, p).Run());
					break;
			}
			return results;
		}

		private LinkedServer Server(string name)
		{
			LinkedServer server;
			if (name == null || !linked.TryGetValue(name, out server))
			{
				throw new SqlError(7202, "Could not find server '" + name + "' in sys.servers. Verify that the correct server name was specified.");
			}
			return server;
		}

		/// <summary>
		/// Goes through a linked server to a database here: its data source must name this
		/// server and its login must be the database's login.
		/// </summary>
		internal Database Reach(string serverName, string catalog)
		{
			LinkedServer server = Server(serverName);
			string source = (server.DataSource ?? "").Replace(" ", "");
			// Only a data source that names this process's own loopback port can be reached, where
			// SQL Server would open whatever server the provider can connect to.
			if (!source.Equals("127.0.0.1," + port) && !source.Equals("localhost," + port, StringComparison.OrdinalIgnoreCase))
			{
				throw new SqlError(7303, "Cannot initialize the data source object of OLE DB provider for linked server '" + server.Name + "'.");
			}
			Database db = Find(catalog ?? server.Catalog ?? "");
			if (db == null) throw new SqlError(4060, "Cannot open database '" + (catalog ?? server.Catalog) + "' requested by the login. The login failed.");
			if (db.Login != server.User || db.Password != server.Password) throw new SqlError(18456, "Login failed for user '" + server.User + "'.");
			return db;
		}

		/// <summary>
		/// The rows of a table, view or catalog view of a database.
		/// </summary>
		internal Result Source(Database db, string schema, string name)
		{
			if (string.Equals(schema, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) && name.Equals("TABLES", StringComparison.OrdinalIgnoreCase))
			{
				return Rows(new[] { "TABLE_SCHEMA", "TABLE_NAME" }, db.Tables.Select(t => new[] { t.Schema, t.Name }));
			}
			if (string.Equals(schema, "sys", StringComparison.OrdinalIgnoreCase) && name.Equals("servers", StringComparison.OrdinalIgnoreCase))
			{
				return Rows(new[] { "name", "data_source", "catalog" }, linked.Values.Select(s => new[] { s.Name, s.DataSource, s.Catalog }));
			}
			if (name.Equals("sysobjects", StringComparison.OrdinalIgnoreCase))
			{
				return Rows(new[] { "name" }, db.Tables.Select(t => t.Name).Concat(db.Views.Keys).Concat(db.Procedures.Keys).Select(n => new[] { n }));
			}
			Table table = db.Tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (schema == null || t.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)));
			if (table != null) return Rows(table.Columns, table.Rows);
			string view;
			if (db.Views.TryGetValue(name, out view)) return new Batch(this, db, view, null).Run().Last();
			throw new SqlError(208, "Invalid object name '" + name + "'.");
		}

		private static Result Rows(string[] columns, IEnumerable<string[]> rows)
		{
			Result result = new Result { Columns = columns };
			result.Rows.AddRange(rows);
			return result;
		}
	}

	/// <summary>
	/// Parses and runs one batch of statements.
	/// </summary>
	public class Batch
	{
		private static readonly Regex Lexer = new Regex(@"\s+|--[^\n]*|/\*.*?\*/|(?<t>N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|@?[\w#$]+|.)", RegexOptions.Singleline);
		private readonly Engine engine;
		private readonly Database db;
		private readonly string sql;
		private readonly List<Match> tokens;
		private readonly Dictionary<string, string> variables;
		private readonly List<Result> results = new List<Result>();
		private int at;

		public Batch(Engine engine, Database db, string sql, Dictionary<string, string> variables)
		{
			this.engine = engine;
			this.db = db;
			this.sql = sql;
			this.variables = variables ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			tokens = Lexer.Matches(sql).Cast<Match>().Where(m => m.Groups["t"].Success).ToList();
		}

		public List<Result> Run()
		{
			while (at < tokens.Count)
			{
				if (!Accept(";")) Statement()();
			}
			return results;
		}

		private string Peek { get { return at < tokens.Count ? tokens[at].Value : ""; } }

		private bool Is(string word) { return Peek.Equals(word, StringComparison.OrdinalIgnoreCase); }

		private bool Accept(string word)
		{
			if (!Is(word)) return false;
			at++;
			return true;
		}

		private string Next()
		{
			if (at >= tokens.Count) throw Syntax();
			return tokens[at++].Value;
		}

		private void Expect(string word)
		{
			if (!Accept(word)) throw Syntax();
		}

		private SqlError Syntax()
		{
			return new SqlError(102, "Incorrect syntax near '" + (at < tokens.Count ? Peek : "end of batch") + "'.");
		}

		private static string Unquote(string token)
		{
			if (token.StartsWith("[")) return token.Substring(1, token.Length - 2).Replace("]]", "]");
			if (token.StartsWith("N'")) token = token.Substring(1);
			return token.Substring(1, token.Length - 2).Replace("''", "'");
		}

		private List<string> Name()
		{
			List<string> parts = new List<string>();
			do
			{
				string part = Next();
				parts.Add(part.StartsWith("[") ? Unquote(part) : part);
			} while (Accept("."));
			return parts;
		}

		private string Rest()
		{
			string rest = at < tokens.Count ? sql.Substring(tokens[at].Index) : "";
			at = tokens.Count;
			return rest;
		}

		/// <summary>
		/// Parses one statement and gives the action that runs it.
		/// </summary>
		private Action Statement()
		{
			if (Accept("CREATE"))
			{
				bool view = Accept("VIEW");
				if (!view && !Accept("PROC")) Expect("PROCEDURE");
				string name = Name().Last();
				Expect("AS");
				string body = Rest();
				Dictionary<string, string> objects = view ? db.Views : db.Procedures;
				return () =>
				{
					if (Exists(name) != null) throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
					objects[name] = body;
				};
			}
			if (Accept("DROP"))
			{
				bool view = Accept("VIEW");
				if (!view && !Accept("PROC")) Expect("PROCEDURE");
				string name = Name().Last();
				Dictionary<string, string> objects = view ? db.Views : db.Procedures;
				return () =>
				{
					if (!objects.Remove(name)) throw new SqlError(3701, "Cannot drop the " + (view ? "view" : "procedure") + " '" + name + "', because it does not exist or you do not have permission.");
				};
			}
			// The declared type is read and dropped, and declaring a variable a second time just
			// resets it to null, where SQL Server raises an error.
			if (Accept("DECLARE"))
			{
				List<string> names = new List<string>();
				do
				{
					names.Add(Next());
					Next();
					if (Accept("(")) { Next(); Expect(")"); }
				} while (Accept(","));
				return () => names.ForEach(n => variables[n] = null);
			}
			if (Accept("EXEC") || Accept("EXECUTE"))
			{
				if (Accept("("))
				{
					Func<Result, Func<string[], string>> text = Expression();
					Expect(")");
					return () => results.AddRange(new Batch(engine, db, Value(text) ?? "", null).Run());
				}
				// Only the procedure name is read, so the procedure always gets no parameters, and
				// any arguments after the name fail as the next statement.
				string procedure = Name().Last();
				return () => results.AddRange(engine.Call(db, procedure, new Dictionary<string, string>()));
			}
			// IF takes only one IS [NOT] NULL test followed by one statement, with no ELSE and no
			// BEGIN...END block, unlike Transact-SQL.
			if (Accept("IF"))
			{
				Func<Result, Func<string[], string>> value = Expression();
				Expect("IS");
				bool not = Accept("NOT");
				Expect("NULL");
				Action then = Statement();
				return () => { if ((Value(value) == null) != not) then(); };
			}
			if (Is("SELECT"))
			{
				Func<Result> select = Select();
				return () =>
				{
					Result result = select();
					if (result != null) results.Add(result);
				};
			}
			throw Syntax();
		}

		private string Exists(string name)
		{
			name = name.Split('.').Last().Trim('[', ']');
			return db.Tables.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) || db.Views.ContainsKey(name) || db.Procedures.ContainsKey(name) ? name : null;
		}

		/// <summary>
		/// SELECT [TOP n] items [FROM source [WHERE expression (= | LIKE) expression]]; items that
		/// assign variables give no result.
		/// </summary>
		private Func<Result> Select()
		{
			Expect("SELECT");
			int top = int.MaxValue;
			if (Accept("TOP"))
			{
				bool brackets = Accept("(");
				top = int.Parse(Next());
				if (brackets) Expect(")");
			}
			List<Func<Result, Func<string[], string>>> items = new List<Func<Result, Func<string[], string>>>();
			List<string> names = new List<string>();
			List<string> targets = new List<string>();
			bool star = Accept("*");
			if (!star)
			{
				do
				{
					string target = Peek.StartsWith("@") && tokens.Count > at + 1 && tokens[at + 1].Value == "=" ? Next() : null;
					if (target != null) Expect("=");
					targets.Add(target);
					int start = at;
					Func<Result, Func<string[], string>> item = Expression();
					bool column = Enumerable.Range(start, at - start).All(i => (i - start) % 2 == 1 ? tokens[i].Value == "." : Regex.IsMatch(tokens[i].Value, @"^(\[|[A-Za-z_])"));
					names.Add(column ? Unquote("[" + tokens[at - 1].Value.Trim('[', ']') + "]") : "");
					items.Add(item);
				} while (Accept(","));
			}
			Func<Result> source = () => new Result { Columns = new string[0], Rows = { new string[0] } };
			Func<Result, Func<string[], string>> left = null, right = null;
			bool like = false;
			if (Accept("FROM"))
			{
				source = Source();
				if (Accept("WHERE"))
				{
					left = Expression();
					like = Accept("LIKE");
					if (!like) Expect("=");
					right = Expression();
				}
			}
			return () =>
			{
				Result from = source();
				Func<string[], string> l = left == null ? null : left(from), r = right == null ? null : right(from);
				List<Func<string[], string>> values = star ? from.Columns.Select((c, i) => (Func<string[], string>)(row => row[i])).ToList() : items.Select(i => i(from)).ToList();
				Result result = new Result { Columns = star ? from.Columns : names.ToArray() };
				foreach (string[] row in from.Rows)
				{
					if (result.Rows.Count == top) break;
					if (l != null && !Matches(l(row), r(row), like)) continue;
					result.Rows.Add(values.Select(v => v(row)).ToArray());
				}
				if (targets.All(t => t == null)) return result;
				foreach (string[] row in result.Rows)
				{
					for (int i = 0; i < targets.Count; i++) variables[targets[i]] = row[i];
				}
				return null;
			};
		}

		/// <summary>
		/// = compares ordinally, ignoring case, and LIKE knows only % and _, with brackets matched
		/// literally; SQL Server follows the collation, ignores trailing spaces for = and reads
		/// [...] in LIKE as a character set.
		/// </summary>
		private static bool Matches(string value, string pattern, bool like)
		{
			if (value == null || pattern == null) return false;
			if (!like) return value.Equals(pattern, StringComparison.OrdinalIgnoreCase);
			return Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		/// <summary>
		/// FROM a one- to four-part name, or OPENQUERY([server], 'query').
		/// </summary>
		private Func<Result> Source()
		{
			if (Accept("OPENQUERY"))
			{
				Expect("(");
				string server = Name().Last();
				Expect(",");
				string query = Unquote(Next());
				Expect(")");
				return () => new Batch(engine, engine.Reach(server, null), query, null).Run().Last();
			}
			List<string> parts = Name();
			if (parts.Count > 4) throw Syntax();
			return () =>
			{
				Database target = parts.Count == 4 ? engine.Reach(parts[0], parts[1]) : db;
				return engine.Source(target, parts.Count >= 2 ? parts[parts.Count - 2] : null, parts.Last());
			};
		}

		/// <summary>
		/// term (+ term)*, a term being a string, a number, NULL, a variable, OBJECT_ID('name'),
		/// a column, a scalar subquery or a bracketed expression; its columns are bound to a
		/// source when it runs.
		/// </summary>
		private Func<Result, Func<string[], string>> Expression()
		{
			List<Func<Result, Func<string[], string>>> terms = new List<Func<Result, Func<string[], string>>>();
			do
			{
				terms.Add(Term());
			} while (Accept("+"));
			// + always joins text, so 1 + 1 gives '11' here, where SQL Server adds the numbers; as
			// in SQL Server, any null part makes the whole result null.
			return from =>
			{
				List<Func<string[], string>> values = terms.Select(t => t(from)).ToList();
				return row =>
				{
					string text = "";
					foreach (Func<string[], string> value in values)
					{
						string part = value(row);
						if (part == null) return null;
						text += part;
					}
					return text;
				};
			};
		}

		/// <summary>
		/// The value of an expression that reads no columns.
		/// </summary>
		private static string Value(Func<Result, Func<string[], string>> expression)
		{
			return expression(new Result { Columns = new string[0] })(null);
		}

		private Func<Result, Func<string[], string>> Term()
		{
			string token = Peek;
			if (token == "") throw Syntax();
			if (token.StartsWith("'") || token.StartsWith("N'"))
			{
				at++;
				string text = Unquote(token);
				return from => row => text;
			}
			if (char.IsDigit(token[0]))
			{
				at++;
				return from => row => token;
			}
			if (Accept("NULL")) return from => row => null;
			if (token.StartsWith("@"))
			{
				at++;
				return from => row => { string v; return variables.TryGetValue(token, out v) ? v : null; };
			}
			if (Accept("OBJECT_ID"))
			{
				Expect("(");
				Func<Result, Func<string[], string>> name = Expression();
				Expect(")");
				// OBJECT_ID gives the bare object name, or null, rather than SQL Server's integer
				// id, so callers can only test it for null.
				return from => row => Exists(Value(name) ?? "");
			}
			if (Accept("("))
			{
				if (Is("SELECT"))
				{
					Func<Result> select = Select();
					Expect(")");
					// A subquery that returns several rows yields the first value of its first
					// row, where SQL Server raises error 512.
					return from => row => { Result r = select(); return r.Rows.Count == 0 ? null : r.Rows[0][0]; };
				}
				Func<Result, Func<string[], string>> inner = Expression();
				Expect(")");
				return inner;
			}
			if (!(char.IsLetter(token[0]) || token[0] == '_' || token[0] == '[')) throw Syntax();
			string column = Name().Last();
			return from =>
			{
				int index = Array.FindIndex(from.Columns, c => c.Equals(column, StringComparison.OrdinalIgnoreCase));
				if (index < 0) throw new SqlError(207, "Invalid column name '" + column + "'.");
				return row => row[index];
			};
		}
	}
}
