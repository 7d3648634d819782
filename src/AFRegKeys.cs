/*
 * Holds the string names under which the modeler stores and reads its settings. They cover the PI
 * System and AF database choices and connection state, the font, the element picker's filters,
 * window position and size, and how attribute labels are shown. The class holds only constants.
 */
using System;

namespace OSIsoft.AFModeler
{
    internal class AFRegKeys
    {
        /// <summary>
        /// Two values match the AFPersist type names: "AFModel" is the same as ksModel, and
        /// "AFElementTemplate" is the same as ksElementTemplate.
        /// </summary>
        internal const string REG_KEY_PI_SYSTEM = "PISystem";
        internal const string REG_KEY_AF_MODEL = "AFModel";
        internal const string REG_KEY_AF_DATABASE = "AFDatabase";
        internal const string REG_KEY_AF_ELEM_TMPL = "AFElementTemplate";
        internal const string REG_KEY_CONN_STATE = "Connected";
        /// <summary>
        /// Family name, size and style are stored under separate names, so a font can only be
        /// rebuilt once all three are read.
        /// </summary>
        internal const string REG_KEY_FONT_FAMILY = "FontFamilyName";
        internal const string REG_KEY_FONT_SIZE = "FontSize";
        internal const string REG_KEY_FONT_STYLE = "FontStyle";

        /// <summary>
        /// Element Picker keys
        /// </summary>
        internal const string REG_KEY_ELEM_NAME = "Name";
        internal const string REG_KEY_ELEM_CAT = "ElementCategory";
        internal const string REG_KEY_ELEM_TMPL = "ElementTemplate";
        internal const string REG_KEY_ELEM_MODEL = "ElementModel";
        internal const string REG_KEY_ELEM_INCL_SUBS = "IncludeSubElements";

        /// <summary>
        /// Element Presentation Persistence Constants
        /// </summary>
        internal const string REG_KEY_POS_X = "X";
        /// <summary>
        /// Bounds are kept as four separate numbers, next to a visibility flag and a window state.
        /// </summary>
        internal const string REG_KEY_POS_Y = "Y";
        internal const string REG_KEY_POS_WIDTH = "Width";
        internal const string REG_KEY_POS_HEIGHT = "Height";
        internal const string REG_KEY_POS_VISIBLE = "Visible";
        internal const string REG_KEY_POS_WIN_STATE = "WindowState";

        /// <summary>
        /// Element Attribute Presentation Persistence Constants
        /// </summary>
        internal const string REG_KEY_ATTR_CHK = "AttributeChecked";
        /// <summary>
        /// Per-attribute display choices, such as whether the attribute shows and which labels are
        /// drawn with it.
        /// </summary>
        internal const string REG_KEY_ATTR_NAME_LABEL = "AttributeNameLabel";
        internal const string REG_KEY_ATTR_NAME_CHK = "NameLabelChecked";
        internal const string REG_KEY_ATTR_DESC_CHK = "DescriptionLabelChecked";
        internal const string REG_KEY_ATTR_POS = "Position";

    }

}
