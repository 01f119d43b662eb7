using DORREVEX.DF.Domain;
using DORREVEX.DF.RegistryService;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// The trees are built on demand and can be stopped through IStop, so a build may be cut short.
    /// </summary>
    public interface IRegeditTree : IStop
    {
        /// <summary>
        /// 构建注册表树
        /// </summary>
        /// <returns></returns>
        DFTreeNode BuildRegeditTree();

        /// <summary>
        /// 构建注册表树，只包含系统类
        /// </summary>
        /// <returns></returns>
        DFTreeNode BuildSystemTree();

        /// <summary>
        /// 构建注册表树，只包含用户类
        /// </summary>
        /// <returns></returns>
        DFTreeNode BuildUserTree();

    }
}
