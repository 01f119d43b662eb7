using DORREVEX.DF.Utility;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// 配置地图 类
    /// </summary>
    class MapConfig
    {
        /// <summary>
        /// 视图名称
        /// </summary>
        public TraceType Name { get; set; }

        /// <summary>
        /// 注册表路径
        /// </summary>
        public string[] RegeditKeys { get; set; }

    }
}
