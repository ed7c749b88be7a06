/*
 * Two enumerations, one for the kinds of UI event and one for the styles a button can take.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NativeUIMaker
{
    public enum NativeUIEventType
    {
        Click,
        ValueChanged,
        OptionChanged
    }

    public enum ButtonStyle
    {
        IconButton,
        TextButton,
        SmallButton
    }
}
