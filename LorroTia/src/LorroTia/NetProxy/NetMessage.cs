/*
 * JSON envelope exchanged between host and client; HostGuid plus HostMsgId pair an answer with the
 * request that caused it.
 */
using System;
using BastionCommonConst;
using Newtonsoft.Json;

namespace LorroTia.NetProxy {
    public class NetMessage {
        public long HostMsgId { get; set; }
        public Guid HostGuid { get; set; }
        public string Data { get; set; }
        public NetMsgType MsgType { get; set; }
        public NetRequestType DataType { get; set; }

        public bool MatchedGuid { get; set; }

    }

}
