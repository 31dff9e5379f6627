/*
 * Builds a TCP binding with the message, buffer and array-length quotas raised to Int32.MaxValue
 * and security mode None, so large payloads are not rejected by the default quotas.
 */
using System;
using System.ServiceModel;

namespace Intel.Cysafen.Dppa.Contract
{
    public static class DppaContract
    {
        public static NetTcpBinding GetNonSecureNetTcpBinding()
        {
            var ret = new NetTcpBinding();
            ret.MaxReceivedMessageSize = Int32.MaxValue;
            ret.MaxBufferSize = Int32.MaxValue;
            ret.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            ret.Security.Mode = SecurityMode.None;
            return ret;
        }
    }
}
