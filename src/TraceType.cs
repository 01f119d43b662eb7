namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// 注册表位置
    /// </summary>
    enum TraceType
    {
        #region 所有位置类注册表
        /// <summary>
        /// 操作系统相关
        /// </summary>
        OperaSystem,
        /// <summary>
        /// 硬件相关
        /// </summary>
        HardWare,
        /// <summary>
        /// 网络相关
        /// </summary>
        NetWork,
        /// <summary>
        /// Mac地址相关
        /// </summary>
        MacInfo,
        /// <summary>
        /// 应用实体相关
        /// </summary>
        AppEntity,
        /// <summary>
        /// 时区信息相关
        /// </summary>
        TimeZone,
        /// <summary>
        /// 系统服务相关
        /// </summary>
        Services,
        /// <summary>
        /// 共享相关
        /// </summary>
        Share,
        /// <summary>
        /// 用户信息相关
        /// </summary>
        UserInfo,
        /// <summary>
        /// 搜索内容
        /// </summary>
        SearchWord,
        /// <summary>
        /// USB相关
        /// </summary>
        Usb,
        /// <summary>
        /// 开机自启动相关
        /// </summary>
        SystemAutoRun,
        /// <summary>
        /// 最近使用软件
        /// </summary>
        RecentAPP,
        /// <summary>
        /// 最近操纵文档
        /// </summary>
        RecentDoc,
        /// <summary>
        /// 用户使用过的路径
        /// </summary>
        UserPath,
        /// <summary>
        /// 执行过的命令
        /// </summary>
        RunCmd,
        /// <summary>
        /// 用户使用过的应用程序
        /// </summary>
        UserRunSoftware,
        /// <summary>
        /// 网络连接记录
        /// </summary>
        NetWorkMap,
        /// <summary>
        /// 网页连接记录
        /// </summary>
        TypeUrlInfo,
        /// <summary>
        /// 终端桌面连接历史记录
        /// </summary>
        TerminalDesktop,
        /// <summary>
        /// 系统补丁
        /// </summary>
        SystemPatch,
        /// <summary>
        /// 最近运行记录
        /// </summary>
        RecentRunRecord,

        /// <summary>
        /// 开机自启动服务
        /// </summary>
        ServicesDescribe,
        #endregion

        
    }
}
