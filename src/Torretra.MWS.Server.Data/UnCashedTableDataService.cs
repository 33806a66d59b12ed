using System;
using System.Data;
using System.Data.SqlClient;
using Torretra.Helpers.Data;

namespace Torretra.MWS.Server.Data
{
    /// <summary>
    /// Сервис доступа к источнику данных
    /// </summary>
    public class UnCashedTableDateService : AbstractDataSetService
    {        
        /// <summary>
        /// Конструктор сервиса
        /// </summary>
        /// <param name="Name">Имя сервиса</param>
        public UnCashedTableDateService(String Name) : base(Name)        
        {            
        }

        #region Overrode methods

        /// <summary>
        /// Выполнить запрос к БД методом
        /// <see cref="AbstractDataSetService.GetData(Object[])"/>
        /// </summary>
        /// <param name="param">Параметры запроса</param>
        /// <returns>Результаты запроса</returns>
        public override Object GetData(Object[] param)
        {
            //For TableName, param[0] = TableName, DataFilter
            if (param == null || param.Length < 1)
                return null;
            else
                if (param.Length == 1)
                    return DataManager.GetInstance().GetDataTable(param[0].ToString());
                
            //For usp_sel , param[0] = usp_name, param[1] = parameter string like "@web_user=$web_user;@web_user_type=$"

            return DataManager.GetInstance().GetDataTable(param[0].ToString(), param[1].ToString());
        }

        /// <summary>
        /// Выполнить запрос к БД методом
        /// <see cref="AbstractDataSetService.GetData(Object[])"/>
        /// </summary>
        /// <param name="param">Параметры запроса</param>
        /// <returns>Результаты запроса</returns>
        public override Object GetData(SqlParameter[] param)
        {           
            // Only the Object[] overload queries the database; calls with SqlParameter arrays
            // always get null.
            return null;
        }
        
        /// <summary>
        /// Выполнить запрос к БД методом
        /// <see cref="AbstractDataSetService.GetDataSet(Object[])"/>
        /// </summary>
        /// <param name="param">Параметры запроса</param>
        /// <returns>Результаты запроса</returns>
        public override DataSet GetDataSet(Object[] param)
        {            
            // This service serves no DataSet requests: every GetDataSet overload returns null, so
            // results come only from GetData(Object[]).
            return null;
        }

        /// <summary>
        /// Выполнить запрос к БД методом
        /// <see cref="AbstractDataSetService.GetDataSet(Object[])"/>
        /// </summary>
        /// <param name="param">Параметры запроса</param>
        /// <returns>Результаты запроса</returns>
        public override DataSet GetDataSet(SqlParameter[] param)
        {            
            return null;
        }        

        public override DataSet GetDataSet(DataRow row)
        {            
            return null;
        }

        /// <summary>
        /// Объект соединения с БД
        /// </summary>
        protected override SqlConnection Connection
        {
            get
            {
                // Read anew from the DataManager singleton on each access, so the service always
                // uses the manager's current global connection and keeps none of its own.
                return DataManager.GetInstance().SQLConGlobal;
            }
        }

        /// <summary>
        /// Проверить сервис на доступность
        /// </summary>
        public override bool Validate()
        {                        
            // Always true, even when DataManager is disconnected, so Validate cannot detect a lost
            // connection.
            return true;
        }        

        /// <summary>
        /// Класс данных по
        /// умолчанию данного сервиса
        /// </summary>
        public override Type DefaultDataType
        {
            get
            {
                return typeof(VDataTable);
            }
        }
        #endregion
    }
}
