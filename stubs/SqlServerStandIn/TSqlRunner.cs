// Part of the SQL Server stand-in: runs the T-SQL forms that this project sends on SQLite.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class BatchResult
    {
        public List<string> Columns;
        public List<bool> IsInteger;
        public List<object[]> Rows;
        public long RowsAffected;
        public string Error;
    }

    /// <summary>
    /// Translates just the forms that appear: [dbo].[Name] and [Column], N'...', bigint
    /// IDENTITY(1,1), nvarchar(n) (longer values refused), begin try ... end try begin catch ...
    /// end catch, begin/commit/rollback transaction, raiserror, if(cond) begin ... END, and
    /// declare @v type = expr with @@identity and ERROR_MESSAGE().
    /// </summary>
    public sealed class TSqlRunner
    {
        private static readonly Regex TokenPattern = new Regex(
            @"N?'(?:[^']|'')*'|\[[^\]]*\]|--[^\n]*|@@\w+|@\w+|\d+\.\d+|\w+|<>|<=|>=|!=|\s+|.", RegexOptions.Compiled);
        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "SELECT", "UPDATE", "DELETE", "CREATE", "DECLARE", "IF", "BEGIN", "END", "COMMIT", "ROLLBACK", "RAISERROR"
        };

        private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        private readonly object gate = new object();
        private SqliteTransaction transaction;
        private Dictionary<string, object> caughtError;

        public TSqlRunner()
        {
            connection.Open();
        }

        /// <summary>
        /// Inserts each object of a JSON array as a row, its properties as parameters.
        /// </summary>
        public void InsertRows(string table, string json)
        {
            lock (gate)
            {
                foreach (var row in JsonDocument.Parse(json).RootElement.EnumerateArray())
                {
                    var names = row.EnumerateObject().Select(p => p.Name).ToList();
                    using var command = connection.CreateCommand();
                    command.CommandText = $"INSERT INTO {table} ({string.Join(",", names)}) VALUES ({string.Join(",", names.Select(n => "@" + n))})";
                    foreach (var property in row.EnumerateObject())
                    {
                        object value = property.Value.ValueKind switch
                        {
                            JsonValueKind.Number => property.Value.GetInt64(),
                            JsonValueKind.String => property.Value.GetString(),
                            JsonValueKind.True => 1L,
                            JsonValueKind.False => 0L,
                            _ => DBNull.Value
                        };
                        command.Parameters.AddWithValue("@" + property.Name, value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        public BatchResult Execute(string tsql)
        {
            var tokens = TokenPattern.Matches(tsql).Select(m => m.Value)
                .Where(t => !t.StartsWith("--") && !string.IsNullOrWhiteSpace(t)).ToList();
            var result = new BatchResult();
            var variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int position = 0;
            lock (gate)
            {
                try
                {
                    var nodes = Parse(tokens, ref position);
                    Run(nodes, variables, result);
                }
                catch (Exception ex) when (IsSqlError(ex))
                {
                    result.Error = ex.Message;
                }
            }
            return result;
        }

        private static bool IsSqlError(Exception ex)
        {
            return ex is SqliteException || ex is FormatException || ex is InvalidOperationException;
        }

        private abstract class Node { }
        private sealed class Statement : Node { public List<string> Tokens; }
        private sealed class TryCatch : Node { public List<Node> Body; public List<Node> Catch; }
        private sealed class If : Node { public List<string> Condition; public List<Node> Body; }
        private sealed class Declare : Node { public string Name; public List<string> Value; }

        private static bool Is(List<string> tokens, int position, string word)
        {
            return position < tokens.Count && string.Equals(tokens[position], word, StringComparison.OrdinalIgnoreCase);
        }

        private static void Expect(List<string> tokens, ref int position, string word)
        {
            if (!Is(tokens, position, word))
                throw new FormatException($"Incorrect syntax near '{(position < tokens.Count ? tokens[position] : "end of batch")}': expected {word}.");
            position++;
        }

        /// <summary>
        /// Reads statements until the end of the batch or an END that closes the caller's block.
        /// </summary>
        private static List<Node> Parse(List<string> tokens, ref int position)
        {
            var nodes = new List<Node>();
            while (position < tokens.Count && !Is(tokens, position, "END"))
            {
                if (Is(tokens, position, ";"))
                {
                    position++;
                }
                else if (Is(tokens, position, "BEGIN") && Is(tokens, position + 1, "TRY"))
                {
                    position += 2;
                    var body = Parse(tokens, ref position);
                    Expect(tokens, ref position, "END");
                    Expect(tokens, ref position, "TRY");
                    Expect(tokens, ref position, "BEGIN");
                    Expect(tokens, ref position, "CATCH");
                    var catchBody = Parse(tokens, ref position);
                    Expect(tokens, ref position, "END");
                    Expect(tokens, ref position, "CATCH");
                    nodes.Add(new TryCatch { Body = body, Catch = catchBody });
                }
                else if (Is(tokens, position, "IF"))
                {
                    // Here IF must be followed by BEGIN ... END and nothing reads an ELSE, whereas
                    // SQL Server also accepts a single statement without BEGIN.
                    position++;
                    var condition = Until(tokens, ref position, t => t.Equals("BEGIN", StringComparison.OrdinalIgnoreCase));
                    Expect(tokens, ref position, "BEGIN");
                    var body = Parse(tokens, ref position);
                    Expect(tokens, ref position, "END");
                    nodes.Add(new If { Condition = condition, Body = body });
                }
                else if (Is(tokens, position, "DECLARE"))
                {
                    string name = tokens[position + 1];
                    position += 2;
                    // The declared type is skipped, so the variable keeps whatever type SQLite
                    // gives the value. SQL Server converts the value to the declared type, which
                    // silently cuts a string longer than nvarchar(n).
                    Until(tokens, ref position, t => t == "=");
                    Expect(tokens, ref position, "=");
                    nodes.Add(new Declare { Name = name, Value = Until(tokens, ref position, StatementStarts.Contains) });
                }
                else
                {
                    var statement = new List<string> { tokens[position++] };
                    statement.AddRange(Until(tokens, ref position, StatementStarts.Contains));
                    nodes.Add(new Statement { Tokens = statement });
                }
            }
            return nodes;
        }

        /// <summary>
        /// Takes tokens up to a ';' or a token outside parentheses that stops matches.
        /// </summary>
        private static List<string> Until(List<string> tokens, ref int position, Func<string, bool> stops)
        {
            var taken = new List<string>();
            int depth = 0;
            for (; position < tokens.Count; position++)
            {
                string token = tokens[position];
                if (depth == 0 && (token == ";" || stops(token)))
                    break;
                depth += token == "(" ? 1 : token == ")" ? -1 : 0;
                taken.Add(token);
            }
            return taken;
        }

        private void Run(List<Node> nodes, Dictionary<string, object> variables, BatchResult result)
        {
            foreach (var node in nodes)
            {
                switch (node)
                {
                    case TryCatch tryCatch:
                        // As on SQL Server, the try part opens no transaction of its own: what ran
                        // before an error stays unless the batch began one.
                        try
                        {
                            Run(tryCatch.Body, variables, result);
                        }
                        catch (Exception ex) when (IsSqlError(ex))
                        {
                            // Severity and state are always 16 and 1 here, whatever the error was;
                            // SQL Server reports the error's own values.
                            caughtError = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                            {
                                ["ERROR_MESSAGE"] = ex.Message, ["ERROR_SEVERITY"] = 16L, ["ERROR_STATE"] = 1L
                            };
                            // An error in the catch part goes to the client and the part goes on.
                            var errors = new List<string>();
                            foreach (var catchNode in tryCatch.Catch)
                            {
                                try
                                {
                                    Run(new List<Node> { catchNode }, variables, result);
                                }
                                catch (Exception catchEx) when (IsSqlError(catchEx))
                                {
                                    errors.Add(catchEx.Message);
                                }
                            }
                            caughtError = null;
                            if (errors.Count > 0)
                                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
                        }
                        break;
                    case If ifNode:
                        if (Convert.ToInt64(Scalar(ifNode.Condition, variables)) != 0)
                            Run(ifNode.Body, variables, result);
                        break;
                    case Declare declare:
                        // Only a DECLARE whose value begins with one of these function names,
                        // inside a catch part, gets the caught value. Outside a catch part the
                        // expression goes to SQLite as written, while SQL Server returns NULL for
                        // ERROR_MESSAGE() there.
                        variables[declare.Name] = caughtError != null && caughtError.TryGetValue(declare.Value[0], out var error)
                            ? error : Scalar(declare.Value, variables);
                        break;
                    case Statement statement when Is(statement.Tokens, 1, "TRAN") || Is(statement.Tokens, 1, "TRANSACTION"):
                        Transaction(statement.Tokens[0]);
                        break;
                    // The message is taken from the variable named as the first argument, and
                    // severity and state are never read, so every RAISERROR jumps to the catch
                    // part. On SQL Server, a severity of 10 or less only prints the message and
                    // does not jump.
                    case Statement statement when Is(statement.Tokens, 0, "RAISERROR"):
                        throw new InvalidOperationException(Convert.ToString(variables[statement.Tokens[2]]));
                    case Statement statement:
                        using (var command = Command(statement.Tokens, variables))
                        {
                            // Each SELECT replaces the columns and rows of the one before it, so a
                            // batch returns only its last result set, where SQL Server returns one
                            // set per SELECT.
                            if (Is(statement.Tokens, 0, "SELECT"))
                                Read(command, result);
                            else
                                result.RowsAffected += command.ExecuteNonQuery();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// BEGIN, COMMIT or ROLLBACK of the one transaction a batch may hold; the name is not kept.
        /// </summary>
        private void Transaction(string verb)
        {
            if (verb.Equals("BEGIN", StringComparison.OrdinalIgnoreCase))
            {
                // No count of nested BEGINs is kept: a second BEGIN replaces the held transaction,
                // and one COMMIT ends it. SQL Server raises @@TRANCOUNT for each BEGIN and commits
                // only at the outermost COMMIT.
                transaction = connection.BeginTransaction();
                return;
            }
            if (transaction == null)
                throw new InvalidOperationException($"The {verb.ToUpperInvariant()} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (verb.Equals("COMMIT", StringComparison.OrdinalIgnoreCase))
                transaction.Commit();
            else
                transaction.Rollback();
            transaction.Dispose();
            transaction = null;
        }

        private object Scalar(List<string> expression, Dictionary<string, object> variables)
        {
            var tokens = new List<string> { "SELECT", "(" };
            tokens.AddRange(expression);
            tokens.Add(")");
            using var command = Command(tokens, variables);
            return command.ExecuteScalar();
        }

        private SqliteCommand Command(List<string> tokens, Dictionary<string, object> variables)
        {
            var text = new StringBuilder();
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i];
                if (token.Equals("[dbo]", StringComparison.OrdinalIgnoreCase) && Is(tokens, i + 1, "."))
                {
                    i++;
                    continue;
                }
                if (token.Equals("bigint", StringComparison.OrdinalIgnoreCase) && Is(tokens, i + 1, "IDENTITY"))
                {
                    // bigint IDENTITY(1,1) PRIMARY KEY becomes SQLite's auto-numbered rowid key.
                    text.Append("INTEGER ");
                    i = tokens.IndexOf(")", i);
                    continue;
                }
                if (token.Equals("nvarchar", StringComparison.OrdinalIgnoreCase) && Is(tokens, 0, "CREATE") && Is(tokens, i + 1, "("))
                {
                    // SQL Server refuses a value longer than the column, where SQLite would keep it.
                    string column = "\"" + tokens[i - 1].Trim('[', ']') + "\"";
                    text.Append($"nvarchar({tokens[i + 2]}) CHECK(length({column}) <= {tokens[i + 2]}) ");
                    i += 3;
                    continue;
                }
                // last_insert_rowid() gives 0 on a connection that has had no insert yet, where
                // @@IDENTITY gives NULL.
                if (token.Equals("@@identity", StringComparison.OrdinalIgnoreCase))
                    token = "last_insert_rowid()";
                else if (token.StartsWith("N'"))
                    token = token.Substring(1);
                else if (token.StartsWith("["))
                    token = "\"" + token.Substring(1, token.Length - 2) + "\"";
                text.Append(token).Append(' ');
            }
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = text.ToString();
            foreach (var variable in variables)
            {
                if (tokens.Contains(variable.Key, StringComparer.OrdinalIgnoreCase))
                    command.Parameters.AddWithValue(variable.Key, variable.Value ?? DBNull.Value);
            }
            return command;
        }

        private static void Read(SqliteCommand command, BatchResult result)
        {
            using var reader = command.ExecuteReader();
            result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToUpperInvariant()).ToList();
            result.Rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                result.Rows.Add(row);
            }
            // Declared INT and BIT columns, and others that hold only integers, go out as integers.
            result.IsInteger = Enumerable.Range(0, reader.FieldCount).Select(i =>
                declared[i].Contains("INT") || declared[i].Contains("BIT")
                || result.Rows.Any(r => r[i] is long) && result.Rows.All(r => r[i] is long || r[i] is DBNull)).ToList();
        }
    }
}
