/*
 * Describes one control event: the source control, its name and type tag, the event kind and an
 * optional value.
 */
using System;

namespace NativeUIMaker
{
    public class NativeUIEventArgs : EventArgs
    {
        public string ControlName { get; set; }
        public string ControlType { get; set; }
        public NativeUIEventType EventType { get; set; }
        public object Value { get; set; }
        public object Source { get; set; }
    }
}
