/*
 * Interns string names into dense integer ids. TermTable hands out ids 0, 1, 2… in first-seen
 * order and keeps a name-to-id map alongside a list of LogicTerm records indexed by id. Each
 * LogicTerm therefore sits at the list index equal to its Id.
 */
using System;
using System.Collections.Generic;

namespace PharloomCore.Logic {

    /// <summary>
    /// 一条"命题项"（简称 term）：Logic 树的原子条件。
    /// 统一把"能力 / 许可 / 物品 / 区域 / 精确节点"都变成同一种小整数 id：
    ///   ability:HarpoonDash
    ///   perm:Dash_L
    ///   item:DreamSeal
    ///   state:cold
    ///   room:stillstone_01
    ///   node:stillstone_01#wall:top
    /// </summary>
    public sealed class LogicTerm {
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>
        /// Falls back to "#&lt;id&gt;" when Name is null.
        /// </summary>
        public override string ToString() { return Name ?? "#" + Id; }
    }

    /// <summary>
    /// 命题项表：把原子条件按名字登记并给整数 id。
    /// </summary>
    public sealed class TermTable {
        /// <summary>
        /// Uses an ordinal comparer, so "ability:Dash" and "ability:dash" get different ids.
        /// </summary>
        private readonly Dictionary<string, int> _byName = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<LogicTerm> _terms = new List<LogicTerm>();

        public int Count { get { return _terms.Count; } }
        /// <summary>
        /// Returns null for any id outside 0..Count-1, including the -1 that IdOf returns for
        /// unknown names.
        /// </summary>
        public LogicTerm this[int id] { get { return (id < 0 || id >= _terms.Count) ? null : _terms[id]; } }

        /// <summary>按名字取 id，不存在就新建。名字区分大小写；空名字记作 "&lt;null&gt;"。</summary>
        public int GetOrAdd(string name) {
            // Null and empty names both map to the single "<null>" term, so they share one id.
            if (string.IsNullOrEmpty(name)) name = "<null>";
            int id; if (_byName.TryGetValue(name, out id)) return id;
            // The new id equals the current count. The first name added gets 0 and the next new
            // name gets 1, while repeating the first name returns 0 again.
            id = _terms.Count;
            _terms.Add(new LogicTerm { Id = id, Name = name });
            _byName[name] = id;
            return id;
        }

        /// <summary>查 id，不存在返回 -1。</summary>
        public int IdOf(string name) {
            // Unlike GetOrAdd, this does not map empty names to "<null>". An empty name returns -1
            // even after "<null>" has been added.
            if (string.IsNullOrEmpty(name)) return -1;
            int id; return _byName.TryGetValue(name, out id) ? id : -1;
        }

        public bool Contains(string name) {
            return !string.IsNullOrEmpty(name) && _byName.ContainsKey(name);
        }

        public IEnumerable<LogicTerm> All { get { return _terms; } }
    }
}
