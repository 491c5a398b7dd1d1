/*
 * Sends JSON query NetMessages through an IBNetManager and blocks the caller until a matching
 * answer arrives or a timeout ends. Each proxy tags its messages with its own random Guid. Message
 * ids come from one static counter shared by all proxies, and waiting requests sit in a static
 * dictionary keyed by id. ProcessServerResponse, fed with answers by ZaryaClass.ReceiveNetString,
 * completes the waiting request whose id matches.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Jaldevan.Bastion.Com;
using Newtonsoft.Json;
using LorroTia;

namespace LorroTia.NetProxy
{
   // Гостевой
    public class NetHostProxy {
        IBNetManager _netManager;
        Guid _hostGuid;
        int _hostId;

        public NetHostProxy(IBNetManager aNetManager, int aHostId) {
            _netManager = aNetManager;
            _hostId = aHostId;
            _hostGuid = Guid.NewGuid();
        }

        /// <summary>
        /// An answer is accepted only if its Guid is this proxy's and its id is still waiting; a
        /// late or duplicate answer finds no entry and is dropped.
        /// </summary>
        public void ProcessServerResponse(string aMsg) {
            var msg = JsonConvert.DeserializeObject<NetMessage>(aMsg);
            if (msg.HostGuid == _hostGuid) {
                if (msgAwaitersTasks.TryRemove(msg.HostMsgId, out TaskCompletionSource<string> tcs))
                    tcs.SetResult(aMsg);
            }
        }
        private static volatile int _netMsgId = 0;


        private static volatile ConcurrentDictionary<long, TaskCompletionSource<string>> msgAwaitersTasks = new ConcurrentDictionary<long, TaskCompletionSource<string>>();

        //Отправить всем зарям (по порту)
        public string SendBroadcastNetRequest(NetRequestType msgType, string aData = "", int aResponseTimeout = 15000) {
            // Interlocked gives each request a distinct id across threads and across every proxy
            // instance.
            var tempId = System.Threading.Interlocked.Increment(ref _netMsgId);
            var msg = new NetMessage() {
                MsgType = NetMsgType.Query,
                HostMsgId = tempId,
                DataType = msgType,
                HostGuid = _hostGuid,
                Data = aData
            };

            _netManager.BroadcastMessage(JsonConvert.SerializeObject(msg), TParameters.ZaryaID, _hostId, false);

            return GetResponseAsync(tempId, aResponseTimeout).GetAwaiter().GetResult();
          
        }

        /// <summary>
        /// Completes with the answer's raw JSON, or with null when the delay wins.
        /// </summary>
        private async Task<string> GetResponseAsync(int aRequestId, int duration) {
      
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            msgAwaitersTasks[aRequestId] = tcs;

            var delayTask = Task.Delay(duration);
            var resultTask = tcs.Task;

            // The caller blocks on this task, so its end must not wait for the caller's thread.
            await Task.WhenAny(delayTask, resultTask).ConfigureAwait(false);
            // An unanswered request is no longer awaited.
            msgAwaitersTasks.TryRemove(aRequestId, out _);

            return resultTask.IsCompleted ? resultTask.Result : null;
        
            
        }


        /// <summary>
        /// Addressed to one socket and port, with a default timeout of 60 s; otherwise it behaves
        /// as the broadcast.
        /// </summary>
        public string SendNetRequest(int socket, int port, NetRequestType msgType, string aData = "", int aResponseTimeout = 60000) {
            var tempId = System.Threading.Interlocked.Increment(ref _netMsgId);
            var msg = new NetMessage() {
                MsgType = NetMsgType.Query,
                HostMsgId = tempId,
                DataType = msgType,
                HostGuid = _hostGuid,
                Data = aData
            };
            _netManager.SendMessage(JsonConvert.SerializeObject(msg), socket, TParameters.ZaryaID, port);


            return GetResponseAsync(tempId, aResponseTimeout).GetAwaiter().GetResult();

        }
    }
}
