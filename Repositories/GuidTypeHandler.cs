/*
 * Stores GUIDs as their text form and parses them back on read; a value that isn't valid GUID text
 * makes the read throw.
 */
using System;
using System.Data;
using Dapper;

namespace Mint.Hardware.CashRecycler.CpiBNR.Repositories
{
    public class GuidTypeHandler : SqlMapper.TypeHandler<Guid>
    {
        public override Guid Parse(object value)
        {
            return new Guid((string)value);
        }

        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            parameter.Value = value.ToString();
        }
    }
}
