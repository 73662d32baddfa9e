/*
 * Stores nullable GUIDs as text: null is written as an empty string, and any text that isn't a
 * valid GUID reads back as null instead of throwing.
 */
using System;
using System.Data;
using Dapper;

namespace Mint.Hardware.CashRecycler.CpiBNR.Repositories
{
    public class GuidNullTypeHandler : SqlMapper.TypeHandler<Guid?>
    {
        public override Guid? Parse(object value)
        {
            if (!Guid.TryParse((string)value, out Guid output))
            {
                return null;
            }

            return output;
        }

        public override void SetValue(IDbDataParameter parameter, Guid? value)
        {
            parameter.Value = value?.ToString() ?? "";
        }
    }
}
