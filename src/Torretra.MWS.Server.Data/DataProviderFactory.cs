/*
 * Creates data-provider objects for IClassDataProvider types through the base factory, requiring
 * exactly seven constructor arguments and keying objects by the first two.
 */
using System;

using Torretra.Core.Logger;
using Torretra.Helpers.Reflection;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Data;

namespace Torretra.MWS.Server.Data
{
    internal sealed class DataProviderFactory : StrongTypedNetFactory
    {
        internal DataProviderFactory()
            : base(typeof(IClassDataProvider))
        { }

        protected override object GetNetObjectFromType(Type usertype, bool isCashedObject, object[] args)
        {
            // A null array or any count other than seven is rejected before the base factory is
            // reached.
            if (args == null || args.Length != 7)
            {
                throw new DataProviderWrongConstructorArgsException(usertype);
            }

            return base.GetNetObjectFromType(usertype, isCashedObject, args);
        }

        protected override string DefineHashKey(Type usertype, object[] args)
        {
            // Example: arguments "Orders" and 5 give the key "Orders|5".
            return args[0].ToString() + "|" + args[1].ToString();
        }
    }
}
