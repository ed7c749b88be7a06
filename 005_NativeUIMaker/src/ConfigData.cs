/*
 * Describes native UI controls as plain serializable data. UIControlConfig is one flat record
 * holding common placement and text fields, then region groups for toggles, labels, sliders,
 * dropdowns, buttons, icons, input boxes and style or slider layout tweaks. ConfigData wraps a
 * list of these records.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace NativeUIMaker
{
    /// <summary>
    /// A single class serves every control kind, so each record carries all groups of fields
    /// whether or not they apply to its type string.
    /// </summary>
    [Serializable]
    public class UIControlConfig
    {
        #region 通用属性
        public string name;
        public string type;
        public string page;
        public Vector2 position;
        public Vector2 size;
        public string title;
        public string description;
        #endregion

        #region 开关专用
        public string[] toggleTexts;
        public int toggleIndex;
        #endregion

        #region 标签专用
        public string labelText;
        public int fontSize;
        public Color color;
        #endregion

        #region 滑动条专用
        public float minValue;
        public float maxValue;
        public float value;
        public bool wholeNumbers;
        #endregion

        #region 下拉列表专用
        public int optionIndex;
        public string[] options;
        #endregion

        #region 按钮专用
        public int direction;
        public bool playAnim;
        #endregion

        #region 图标专用
        public bool clickable;
        public bool draggable;
        #endregion

        #region 输入框专用
        public string inputText;
        public string placeholderText;
        #endregion

        #region 样式扩展
        public int style;              // 控件样式编号（通用）
        public Vector2 iconOffset;    // 图标偏移
        public Vector2 titleOffset;   // 标题偏移
        public Vector2 descOffset;    // 描述偏移

        // 滑动条专用布局参数
        public float sliderXOffset;      // sliderPart整体X偏移（顶层子物体Transform.X）
        public float sliderWidth;        // 滑动条宽度
        public float labelXOffset;       // label锚点推移X（正数向右）
        public float valueXOffset;       // valueText锚点推移X（正数向右）
        public float sliderGap;          // label与滑动条间距（正数向右）
        #endregion
    }

    [Serializable]
    public class ConfigData
    {
        /// <summary>
        /// Starting from an empty list means a newly constructed ConfigData has a collection that
        /// can be added to without a null check.
        /// </summary>
        public List<UIControlConfig> controls = new List<UIControlConfig>();
    }
}
