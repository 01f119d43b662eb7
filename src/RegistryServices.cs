/*
 * Caches one registry manager, one deep tree and one fast tree per partition in three static
 * dictionaries, creating each lazily on first request and returning the same instance afterwards.
 * Each getter turns away a partition without an operating system, logging an error and returning
 * null. RemoveRegeditObj drops a partition's entries from all three caches, then clears shared
 * data and caches and forces a garbage collection.
 */
using System;
using System.Collections.Generic;
using DORREVEX.DF.Domain;
using DORREVEX.DF.FoundationService.Localization;
using DORREVEX.DF.Utility;

namespace DORREVEX.DF.RegistryService
{
    public static class RegistryServices
    {
        /// <summary>
        /// Entries are only added for partitions whose IsExistOS is true, and they stay until
        /// RemoveRegeditObj removes them.
        /// </summary>
        private static readonly Dictionary<Partition, RegeditManager> _RegistryDic;
        private static readonly Dictionary<Partition, WinRegTree> _RegistryDeepTreeDic;
        private static readonly Dictionary<Partition, RegeditTree> _RegistryFastTreeDic;
        static RegistryServices()
        {
            _RegistryDic = new Dictionary<Partition, RegeditManager>();
            _RegistryDeepTreeDic = new Dictionary<Partition, WinRegTree>();
            _RegistryFastTreeDic = new Dictionary<Partition, RegeditTree>();
        }
        /// <summary>
        /// 获取注册表对象
        /// </summary>
        /// <param name="osPartition">系统目录对象</param>
        /// <returns>注册表对象</returns>
        public static RegeditManager GetRegistryObj(Partition osPartition)
        {
            // A partition with no operating system gets no manager, so callers must handle the
            // null return.
            if (!osPartition.IsExistOS)
            {
                LogHelper.Error(string.Format(Language.Get($"LANGKEY_FenQuBuCunZaiCaoZuoXiTongHuoQu_02396"), osPartition.Name), null);
                return null;
            }
            if (!_RegistryDic.ContainsKey(osPartition))
                _RegistryDic.Add(osPartition, new RegeditManager(osPartition));
            return _RegistryDic[osPartition];
        }
        public static void RemoveRegeditObj(Partition osPartion)
        {
            // The getters only cache partitions whose IsExistOS is true, so a partition failing
            // this check has no entries to remove.
            if (!osPartion.IsExistOS)
                return;

            // This is called on the type, not on this partition's manager, so it runs whether or
            // not the partition had a cached manager.
            RegeditManager.ReMoveAllData();

            if (_RegistryDic.ContainsKey(osPartion))
            {
                _RegistryDic[osPartion] = null;
                _RegistryDic.Remove(osPartion);
            }

            if (_RegistryDeepTreeDic.ContainsKey(osPartion))
                _RegistryDeepTreeDic[osPartion] = null;
            // Dictionary.Remove simply returns false for an absent key, so this line needs no
            // ContainsKey check.
            _RegistryDeepTreeDic.Remove(osPartion);

            if (_RegistryFastTreeDic.ContainsKey(osPartion))
                _RegistryFastTreeDic[osPartion] = null;
            _RegistryFastTreeDic.Remove(osPartion);

            // The partition's entries are dropped first; the shared cache is cleared and a full
            // collection is then forced so the dropped objects can be reclaimed.
            CacheManager.ClearAll();

            System.GC.Collect();
        }

        /// <summary>
        /// 获得深度的注册表树
        /// </summary>
        /// <param name="osPartition">系统目录</param>
        /// <param name="async">异步消息</param>
        /// <returns></returns>
        public static WinRegTree GetDeepRegeditTree(Case caseInfo,Partition osPartition, IAsynNotify async)
        {
            if (!osPartition.IsExistOS)
            {
                LogHelper.Error(string.Format(Language.Get($"LANGKEY_FenQuBuCunZaiCaoZuoXiTongHuoQu_02397"), osPartition.Name), null);
                return null;
            }
            // caseInfo and async are used only when the tree is first built; later calls for the
            // same partition return the cached tree, whatever arguments they pass.
            if (!_RegistryDeepTreeDic.ContainsKey(osPartition))
                _RegistryDeepTreeDic.Add(osPartition, new WinRegTree(osPartition,caseInfo, async));
            return _RegistryDeepTreeDic[osPartition];
        }

        /// <summary>
        /// 获得快速的注册表树
        /// </summary>
        /// <param name="osPartition">系统目录分区</param>
        /// <param name="async">异步消息</param>
        /// <returns>快速注册表树</returns>
        public static RegeditTree GetFastRegeditTree(Partition osPartition, IAsynNotify async)
        {
            if (!osPartition.IsExistOS)
            {
                LogHelper.Error(string.Format(Language.Get($"LANGKEY_FenQuBuCunZaiCaoZuoXiTongHuoQu_02398"), osPartition.Name), null);
                return null;
            }
            // As with the deep tree, async only reaches the tree built on the first call for this
            // partition.
            if (!_RegistryFastTreeDic.ContainsKey(osPartition))
                _RegistryFastTreeDic.Add(osPartition, new RegeditTree(osPartition, async));
            return _RegistryFastTreeDic[osPartition];
        }
    }
}
