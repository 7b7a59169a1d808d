// Stand-in for the Unity engine (not Unity's code): the UI components that src/ uses. See README.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
    }

    public class RawImage : Graphic
    {
    }

    public class InputField : Component
    {
        public string text = "";
    }

    public class Dropdown : Component
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        public List<OptionData> options = new List<OptionData>();
        private int m_Value;

        /// <summary>Kept within the options; a dropdown without options keeps its value.</summary>
        public int value
        {
            get { return m_Value; }
            set
            {
                if (options.Count > 0)
                    m_Value = Math.Clamp(value, 0, options.Count - 1);
            }
        }

        /// <summary>Unity redraws the caption here; the stand-in draws nothing.</summary>
        public void RefreshShownValue()
        {
        }

        internal override Component Copy()
        {
            Dropdown copy = (Dropdown)base.Copy();
            copy.options = options.Select(o => new OptionData(o.text)).ToList();
            return copy;
        }
    }
}
