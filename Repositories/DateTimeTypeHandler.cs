using System;
using System.Data;
using Dapper;

namespace Mint.Hardware.CashRecycler.CpiBNR.Repositories
{
    /// <summary>
    /// Stores DateTime as seconds since 1970-01-01 and reads it back as a UTC DateTime.
    /// </summary>
    public class DateTimeTypeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // A local or unspecified time is converted to UTC first, so it reads back as the same instant.
            parameter.Value = (value.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public override DateTime Parse(object value)
        {
            DateTime EPOC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            EPOC = EPOC.AddSeconds((double)(value));
            EPOC = EPOC.ToUniversalTime();

            return EPOC;
            
        }
    }
}
