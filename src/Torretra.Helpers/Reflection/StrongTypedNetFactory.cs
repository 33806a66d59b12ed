using System;

namespace Torretra.Helpers.Reflection
{
	/// <summary>
	/// A factory that creates only types assignable to its base type.
	/// </summary>
	public abstract class StrongTypedNetFactory : BaseNetFactory
	{
		private readonly Type m_BaseType;

		protected StrongTypedNetFactory(Type baseType)
		{
			m_BaseType = baseType;
		}

		protected override object GetNetObjectFromType(Type usertype, bool isCashedObject, object[] args)
		{
			if (!m_BaseType.IsAssignableFrom(usertype))
				throw new InvalidCastException(string.Format("Type {0} is not a {1}", usertype.FullName, m_BaseType.FullName));
			return base.GetNetObjectFromType(usertype, isCashedObject, args);
		}
	}
}
