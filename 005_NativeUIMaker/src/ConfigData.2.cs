/*
 * Plain serializable records that describe UI controls: ConfigData holds a list of UIControlConfig
 * entries, and each entry is a flat set of public fields for one control's identity, page, layout
 * and type-specific settings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NativeUIMaker
{
    /// <summary>
    /// Serializable lets Unity serialize these public fields; Vector2 and Color are Unity structs
    /// stored by value.
    /// </summary>
    [System.Serializable]
    public class UIControlConfig
    {
        public string name;
        public string type;
        public string page;
        public Vector2 position;
        public Vector2 size;
        public string title;
        public string description;
        public string[] toggleTexts;
        public int toggleIndex;
        public string labelText;
        public int fontSize;
        public Color color;
        public float minValue;
        public float maxValue;
        public float value;
        public bool wholeNumbers;
        public int optionIndex;
        public string[] options;
        public int direction;
        public bool playAnim;
        public bool clickable;
        public bool draggable;
        public string inputText;
        public string placeholderText;
        public int style;
        public Vector2 iconOffset;
        public Vector2 titleOffset;
        public Vector2 descOffset;
        public float sliderXOffset;
        public float sliderWidth;
        public float labelXOffset;
        public float valueXOffset;
    }

    [System.Serializable]
    public class ConfigData
    {
        /// <summary>
        /// Initialized so that a new config, or one deserialized without a controls entry, still
        /// has an empty list rather than null.
        /// </summary>
        public List<UIControlConfig> controls = new List<UIControlConfig>();
    }
}
