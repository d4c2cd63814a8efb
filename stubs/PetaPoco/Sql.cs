// Stand-in for PetaPoco's Sql builder (PetaPoco is not served by the package registry); written
// from the callers in Telmeria.Hubic.Sync and Telmeria.EvriLix: Builder, Where and OrderBy only.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PetaPoco
{
    /// <summary>
    /// A WHERE / ORDER BY clause with its arguments. Each Where numbers its own arguments from
    /// @0; they are renumbered when clauses are combined.
    /// </summary>
    public class Sql
    {
        static readonly Regex _argRef = new Regex(@"(?<!@)@(\d+)");

        readonly List<string> _where = new List<string>();
        readonly List<object> _args = new List<object>();
        readonly List<string> _orderBy = new List<string>();

        public static Sql Builder { get { return new Sql(); } }

        public Sql Where(string sql, params object[] args)
        {
            int offset = _args.Count;
            _where.Add(_argRef.Replace(sql, m => "@" + (int.Parse(m.Groups[1].Value) + offset)));
            _args.AddRange(args ?? new object[] { null });
            return this;
        }

        public Sql OrderBy(params object[] columns)
        {
            _orderBy.AddRange(columns.Select(c => c.ToString()));
            return this;
        }

        public string SQL
        {
            get
            {
                var sb = new StringBuilder();
                if (_where.Count > 0)
                    sb.Append("WHERE (").Append(string.Join(") AND (", _where)).Append(")");
                if (_orderBy.Count > 0)
                    sb.Append(sb.Length > 0 ? " " : "").Append("ORDER BY ").Append(string.Join(", ", _orderBy));
                return sb.ToString();
            }
        }

        public object[] Arguments { get { return _args.ToArray(); } }
    }
}
