using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GameLauncher.SdkLog
{
    /// <summary>
    /// 客户端日志 以json发送到日志地址
    /// </summary>
    public static class ClientLogHelper
    {
        /// <summary>
        /// 发送一条日志
        /// </summary>
        /// <param name="logType">日志类型</param>
        /// <param name="eventId">事件编号</param>
        /// <param name="accountId">账号</param>
        /// <param name="roleId">角色</param>
        /// <param name="extra">附加内容</param>
        public static void SendLog(int logType, int eventId, string accountId, string roleId, string extra)
        {
            // The keys are the json field names the log address receives. A null account, role or
            // extra is sent as json null.
            var log = new Dictionary<string, object>
            {
                { "logType", logType },
                { "eventId", eventId },
                { "accountId", accountId },
                { "roleId", roleId },
                { "extra", extra },
            };
            // Index 3 of ConfigInfos is the log address.
            HttpHelper.Instance.PostRequestJson(App.ConfigInfos[3], new JavaScriptSerializer().Serialize(log));//配置第3行 日志地址
        }
    }
}
