/*
 * Carries a failed base-object check: the class, constraint and table involved, optional extra
 * data, and the kind of check that failed, all read-only after construction.
 */
using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A base object failed a check.
	/// </summary>
	public class BaseObjectCheckException : Exception
	{
		private readonly string m_ClassName;
		private readonly string m_ConstraintName;
		private readonly string m_TableName;
		private readonly string m_AdditionalData;
		private readonly BaseObjectCheckType m_Type;

		/// <summary>
		/// The thrower chooses the check kind; this class does not derive it from the other fields.
		/// </summary>
		public enum BaseObjectCheckType
		{
			ConstraintError,
			CheckSql,
			UniqueIndexError,
			UniquenessError,
			ReferenceError,
			ParentReferenceError
		}

		/// <summary>
		/// Leaves AdditionalData null.
		/// </summary>
		public BaseObjectCheckException(string message, string className, string constraintName, string tableName, BaseObjectCheckType type)
			: this(message, className, constraintName, tableName, null, type)
		{
		}

		/// <summary>
		/// Only the message goes to the base Exception; the other values are kept solely in the
		/// fields.
		/// </summary>
		public BaseObjectCheckException(string message, string className, string constraintName, string tableName, string additionalData, BaseObjectCheckType type)
			: base(message)
		{
			m_ClassName = className;
			m_ConstraintName = constraintName;
			m_TableName = tableName;
			m_AdditionalData = additionalData;
			m_Type = type;
		}

		public string ClassName
		{
			get { return m_ClassName; }
		}

		public string ConstraintName
		{
			get { return m_ConstraintName; }
		}

		public string TableName
		{
			get { return m_TableName; }
		}

		public string AdditionalData
		{
			get { return m_AdditionalData; }
		}

		public BaseObjectCheckType Type
		{
			get { return m_Type; }
		}
	}
}
