/*
 * Creates data service instances through the base factory and checks them before handing them out.
 * Each request must carry exactly one constructor argument, the service's configuration string. A
 * construction failure is published through ExceptionManager and rethrown as
 * DataServiceWrongTypeException. An instance whose Validate returns false is rejected with
 * DataServiceInvalideException.
 */
using System;
using Torretra.Helpers.Data;
using Torretra.MWS.Common.Data;
using Torretra.Helpers.Reflection;
using Torretra.MWS.Common.Interfaces;
using Torretra.Core.Interfaces;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using Torretra.Core.Logger;

namespace Torretra.MWS.Server.Data
{
    /// <summary>
    /// This factory creates a new object of type AbstractDataService
    /// </summary>
    internal class DataServiceFactory : StrongTypedNetFactory
    {
        internal DataServiceFactory()
            : base(typeof(AbstractDataService))
        { }

        protected override object GetNetObjectFromType(Type usertype, bool isCashedObject, object[] args)
        {
            if (args == null || args.Length != 1)
                throw new DataServiceWrongConstructorArgsException(usertype);

            AbstractDataService ds;
            try
            {
                ds = (AbstractDataService)base.GetNetObjectFromType(usertype, isCashedObject, args);
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex);
                throw new DataServiceWrongTypeException(usertype, ex);
            }

            if (!ds.Validate())
                throw new DataServiceInvalideException(usertype);

            return ds;
        }

        protected override string DefineHashKey(Type usertype, object[] args)
        {
            // Appends the single argument to the base key. One service type configured with
            // different strings, such as "Orders" and "Orders,Lines", therefore gets separate
            // keys.
            return base.DefineHashKey(usertype, args) + args[0];
        }


    }
}
