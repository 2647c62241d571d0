// Stand-in for the outside library OT.COM.ArsenalDB: a where condition, a column test or an
// AND/OR of other nodes, that becomes parameterized SQL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace OT.COM.ArsenalDB
{
	public class WhereNode
	{
		public enum EColumnOperation
		{
			EO_Equal,
			EO_NotEqual,
			EO_LessEqualThan,
			EO_IsNull,
			EO_In,
			IN = EO_In,
			Equals = EO_Equal
		}

		public enum ENodeOperation
		{
			EO_And,
			EO_Or,
			And = EO_And
		}

		private readonly string _sColumn;
		private readonly EColumnOperation _ecOperation;
		private readonly object[] _oaValues;
		private readonly ENodeOperation _enOperation;
		private readonly WhereNode[] _wnaChildren;

		/// <summary>
		/// The entity type that the node names; for a node of nodes, that of its first column node.
		/// </summary>
		public Type Type { get; }

		public WhereNode(string i_sColumn, EColumnOperation i_ecOperation, Type i_t, params object[] i_oaValues)
		{
			_sColumn = i_sColumn;
			_ecOperation = i_ecOperation;
			Type = i_t;
			_oaValues = i_oaValues ?? new object[] { null };
		}

		public WhereNode(ENodeOperation i_enOperation, params WhereNode[] i_wnaChildren)
		{
			_enOperation = i_enOperation;
			_wnaChildren = i_wnaChildren;
			Type = i_wnaChildren.Select(f => f.Type).FirstOrDefault(f => f != null);
		}

		/// <summary>
		/// From a lambda of ==, != on the entity's properties, joined with &amp;&amp; and ||.
		/// </summary>
		public static WhereNode GenNode<T>(Expression<Func<T, bool>> i_exp)
		{
			return fromExpression(i_exp.Body, typeof(T));
		}

		private static WhereNode fromExpression(Expression i_exp, Type i_t)
		{
			var b = (BinaryExpression)i_exp;
			switch (b.NodeType)
			{
				case ExpressionType.AndAlso:
					return new WhereNode(ENodeOperation.EO_And, fromExpression(b.Left, i_t), fromExpression(b.Right, i_t));
				case ExpressionType.OrElse:
					return new WhereNode(ENodeOperation.EO_Or, fromExpression(b.Left, i_t), fromExpression(b.Right, i_t));
				case ExpressionType.Equal:
				case ExpressionType.NotEqual:
					Expression left = b.Left is UnaryExpression u ? u.Operand : b.Left;
					object value = Expression.Lambda<Func<object>>(Expression.Convert(b.Right, typeof(object))).Compile()();
					return new WhereNode(((MemberExpression)left).Member.Name, b.NodeType == ExpressionType.Equal ? EColumnOperation.EO_Equal : EColumnOperation.EO_NotEqual, i_t, value);
				default:
					throw new NotSupportedException(i_exp.ToString());
			}
		}

		/// <summary>
		/// The SQL of the node. Columns are named by i_fColumn and their values converted to the
		/// column types of i_tTable (the table that the node is applied to), else of the node's Type.
		/// </summary>
		internal string ToSql(Func<string, string> i_fColumn, Type i_tTable, List<object> io_lPars)
		{
			if (_wnaChildren != null)
			{
				if (_wnaChildren.Length == 0)
				{
					return _enOperation == ENodeOperation.EO_Or ? "FALSE" : "TRUE";
				}
				return "(" + string.Join(_enOperation == ENodeOperation.EO_Or ? " OR " : " AND ", _wnaChildren.Select(f => f.ToSql(i_fColumn, i_tTable, io_lPars))) + ")";
			}

			string sColumn = i_fColumn(_sColumn);
			Type tColumn = EntityBase.GetColumnType(i_tTable, _sColumn) ?? EntityBase.GetColumnType(Type, _sColumn);
			Func<object, string> fPar = v =>
			{
				io_lPars.Add(EntityBase.ConvertTo(v, tColumn));
				return "@p" + (io_lPars.Count - 1);
			};

			switch (_ecOperation)
			{
				case EColumnOperation.EO_NotEqual:
					return sColumn + " <> " + fPar(_oaValues[0]);
				case EColumnOperation.EO_LessEqualThan:
					return sColumn + " <= " + fPar(_oaValues[0]);
				case EColumnOperation.EO_IsNull:
					return sColumn + " IS NULL";
				case EColumnOperation.EO_In:
					return _oaValues.Length == 0 ? "FALSE" : sColumn + " IN (" + string.Join(", ", _oaValues.Select(fPar)) + ")";
				default:
					return sColumn + " = " + fPar(_oaValues[0]);
			}
		}
	}
}
