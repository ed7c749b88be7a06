/*
 * Converts between DNF text and Gate trees in both directions. Parsing runs through a small
 * recursive-descent Parser that keeps one cursor over the text: ParseOr calls ParseAnd, which
 * calls ParseFactor, which either recurses into a bracketed ParseOr or reads a raw term and hands
 * it to the caller's resolveTerm. Because of that call order, '+' binds tighter than '|'. Format
 * walks a Gate back to text and adds parentheses where an Or sits under an And, so the text parses
 * back with the same grouping.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic {
    /// <summary>
    /// DNF 表达式 ⇄ Gate 树互转。
    ///
    /// 语法（resolveTerm 把标识符解析成 Gate 叶子节点）：
    /// <pre>
    /// expr := or
    /// or   := and ("|" and)*
    /// and  := factor ("+" factor)*
    /// factor := "(" or ")" | term
    /// </pre>
    ///
    /// 约束：Parse 解析失败抛 <see cref="FormatException"/>，TryParse 通过 error 返回错误信息。
    /// </summary>
    public static class DnfExpression {
        /// <summary>
        /// Wraps TryParse and turns a non-null error into an exception. An empty or whitespace-only
        /// expression yields null without throwing, because TryParse leaves error null in that
        /// case.
        /// </summary>
        public static Gate Parse(string expression, Func<string, Gate> resolveTerm) {
            var result = TryParse(expression, resolveTerm, out var error);
            if (error != null) throw new FormatException($"DNF 解析失败: {error}  ← {expression}");
            return result;
        }

        /// <summary>
        /// Parser methods report every syntax error by throwing FormatException, and this method
        /// turns it into the error string. A FormatException thrown from resolveTerm is also caught
        /// here, but other exception types propagate.
        /// </summary>
        public static Gate TryParse(string expression, Func<string, Gate> resolveTerm, out string error) {
            error = null;
            // Blank input counts as no gate rather than as an error, so callers must handle a null
            // result with a null error.
            if (string.IsNullOrWhiteSpace(expression)) return null;
            if (resolveTerm == null) { error = "resolveTerm 不能为空"; return null; }
            var parser = new Parser(expression, resolveTerm);
            try {
                // After the top-level ParseOr returns, any character it could not consume, such as
                // a stray ')' in "A)", is left at the cursor and reported as trailing text.
                var result = parser.ParseOr();
                parser.SkipSpace();
                if (!parser.End) {
                    error = $"位置 {parser.Position} 处有多余字符 '{parser.Current}'";
                    return null;
                }
                return result;
            } catch (FormatException e) {
                error = e.Message;
                return null;
            }
        }

        /// Gate → 人类可读 DNF 字符串（AND 项以 " + " 连接，OR 以 " | " 连接）。
        public static string Format(Gate gate) {
            // Leaf kinds map to their own token forms: "perm:" for permissions, "item:" for items,
            // "V<n>" for vertical, "HL<n>"/"HR<n>" for horizontal. Room and Event gates print
            // their raw NodeId.
            if (gate == null) return null;
            switch (gate.Kind) {
                case GateKind.And:
                    // Children of an And are joined with " + ". Nested And children are not
                    // bracketed, so And(And(A,B),C) prints as "A + B + C".
                    return string.Join(" + ", FormatChildren(gate.Children, true));
                case GateKind.Or:
                    return string.Join(" | ", FormatChildren(gate.Children, false));
                case GateKind.Ability:
                    return gate.Ability.ToString();
                case GateKind.Permission:
                    return "perm:" + gate.PermissionId;
                case GateKind.Room:
                    return gate.NodeId;
                case GateKind.Node:
                    return FormatNodeId(gate.NodeId);
                case GateKind.Event:
                    return gate.NodeId;
                case GateKind.Item:
                    return "item:" + gate.ItemName;
                case GateKind.Cold:
                    return "COLD";
                case GateKind.Vertical:
                    return "V" + gate.Level;
                case GateKind.Horizontal: {
                    string side = gate.PermissionSide == PermissionSide.Left ? "HL" : "HR";
                    return side + gate.Level;
                }
                case GateKind.Never:
                    return "NEVER";
                // Any kind without a case here, such as Technique or AnyAbilityExcept, prints as
                // its enum name.
                default:
                    return gate.Kind.ToString();
            }
        }

        /// <summary>Gate NodeId 的 DNF 展示：`Room@BENCH_xxx` → `Room[BENCH_xxx]`。</summary>
        private static string FormatNodeId(string nodeId) {
            // A null or empty node id is shown as "NEVER".
            if (string.IsNullOrEmpty(nodeId)) return "NEVER";
            int at = nodeId.IndexOf('@');
            // Only an '@' after at least one character is rewritten: "Room@BENCH_1" becomes
            // "Room[BENCH_1]". A leading '@' or an id with no '@' is returned unchanged.
            if (at > 0) return nodeId.Substring(0, at) + "[" + nodeId.Substring(at + 1) + "]";
            return nodeId;
        }

        private static List<string> FormatChildren(List<Gate> children, bool parentIsAnd) {
            var parts = new List<string>();
            if (children == null) return parts;
            foreach (var c in children) {
                string text = Format(c);
                // Only Or children of an And need brackets. Without them, And(Or(A,B),C) would
                // print as "A | B + C" and parse back as A | (B + C).
                if (parentIsAnd && c != null && c.Kind == GateKind.Or) text = "(" + text + ")";
                parts.Add(text);
            }
            return parts;
        }

        /// <summary>
        /// Holds the text and a single cursor, _index, which every parse method advances in place.
        /// Each method leaves the cursor just past what it consumed.
        /// </summary>
        private sealed class Parser {
            private readonly string _text;
            private readonly Func<string, Gate> _resolve;
            private int _index;

            internal Parser(string text, Func<string, Gate> resolve) { _text = text; _resolve = resolve; }

            internal bool End { get { return _index >= _text.Length; } }
            /// <summary>
            /// Reads the character at the cursor. It is valid only when End is false, which is why
            /// every caller checks End first.
            /// </summary>
            internal char Current { get { return _text[_index]; } }
            internal int Position { get { return _index; } }

            internal void SkipSpace() {
                while (_index < _text.Length && char.IsWhiteSpace(_text[_index])) _index++;
            }

            /// <summary>
            /// Folds operands to the left. "A | B | C" is built as Gate.Or(Gate.Or(A, B), C). The
            /// loop stops at the first non-'|' character and leaves it for the caller.
            /// </summary>
            internal Gate ParseOr() {
                var left = ParseAnd();
                while (true) {
                    SkipSpace();
                    if (End || Current != '|') break;
                    _index++;
                    var right = ParseAnd();
                    left = Gate.Or(left, right);
                }
                return left;
            }

            /// <summary>
            /// Same left fold for '+'. In "A + B | C" this method returns And(A, B) and stops at
            /// '|', so ParseOr builds Or(And(A, B), C).
            /// </summary>
            internal Gate ParseAnd() {
                var left = ParseFactor();
                while (true) {
                    SkipSpace();
                    if (End || Current != '+') break;
                    _index++;
                    var right = ParseFactor();
                    left = Gate.And(left, right);
                }
                return left;
            }

            /// <summary>
            /// A factor starting with '(' is a group. Anything else is read as a term, so a term
            /// cannot begin with '(' but may contain brackets later, as in "f(x)".
            /// </summary>
            private Gate ParseFactor() {
                SkipSpace();
                // Reached when an operator or an open bracket ends the text, as in "A +" or "(".
                if (End) throw new FormatException("表达式意外结束（缺少 term）");
                if (Current == '(') {
                    _index++;
                    var inner = ParseOr();
                    SkipSpace();
                    if (End || Current != ')') throw new FormatException($"位置 {_index} 缺少 ')'");
                    _index++;
                    return inner;
                }
                string term = ReadTerm();
                // Fires when an operator or ')' sits where a term should start. For example, in "A
                // + | B" the cursor is on '|' and ReadTerm reads nothing.
                if (term.Length == 0) throw new FormatException($"位置 {_index} 出现空 term");
                return _resolve(term);
            }

            /// <summary>
            /// 读一个 term：读到括号外的 `|`、`+` 或不成对的 `)` 为止，
            /// `[]` 与 `()` 内的字符原样保留，结果去掉首尾空白。
            /// </summary>
            private string ReadTerm() {
                // Scans forward while tracking separate depths for [] and (). Stray ']' characters
                // never drive squareDepth below zero.
                int start = _index;
                int squareDepth = 0, parenDepth = 0;
                while (_index < _text.Length) {
                    char c = _text[_index];
                    if (c == '[') { squareDepth++; _index++; continue; }
                    if (c == ']') { if (squareDepth > 0) squareDepth--; _index++; continue; }
                    if (c == '(') { parenDepth++; _index++; continue; }
                    if (c == ')') {
                        // An unmatched ')' ends the term without being consumed, so the enclosing
                        // ParseFactor can match it as the group's closing bracket.
                        if (parenDepth <= 0) break;
                        parenDepth--; _index++;
                        continue;
                    }
                    // 不在 bracket 里且遇到 `|` `+` 强制停
                    if (squareDepth == 0 && parenDepth == 0 && (c == '|' || c == '+')) break;
                    _index++;
                }
                // Only leading and trailing whitespace is trimmed. Inner spaces remain, so "A B"
                // resolves as a single term.
                return _text.Substring(start, _index - start).Trim();
            }
        }
    }
}
