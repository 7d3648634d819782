/*
 * Turns AF path strings and persist strings into AF SDK objects. GetClipboardObject hands its
 * string to GetClipboardObjectFromPath, which looks the object up with AFObject.FindObject and
 * sorts it into the output slot that matches its type. GetPIPersistObject first turns each "%20"
 * back into a space through ReplaceSpaceDelimiters, then restores the object with
 * AFGlobalRestorer. Every member is static, and no state is kept between calls.
 */
using System;

using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;

namespace OSIsoft.AFModeler
{
    internal static class AFPersist
    {
        /// <summary>
        /// Escaped space sequence that ReplaceSpaceDelimiters turns back into a literal space.
        /// </summary>
        private const string ksSpaceDelimiter = "%20";

        internal const int PI_SERVER_POS = 2;  // aka PI System
        private const int AF_DB_POS = 4;
        private const string ksModel = "AFModel";
        private const string ksElementTemplate = "AFElementTemplate";
        private const string ksElement = "AFElement";
        private const string ksAttribute = "AFAttribute";
        private const string ksAttributeTemplate = "AFAttributeTemplate";

        private const char kcAFDelimiter = '\\';
        private const char kcAttributeUOMDelimiter = ';';

        /// <summary>
        /// Returns true whenever FindObject finds any object, even one that is neither element,
        /// attribute nor template, in which case only piSystem and database are filled. Returns
        /// false on an empty path, on no match, or when any step throws.
        /// </summary>
        public static bool GetClipboardObjectFromPath(string path, out PISystem piSystem, out AFDatabase database, out AFElement element, out AFAttribute attribute, out AFElementTemplate elementTemplate, out AFAttributeTemplate attributeTemplate)
        {
            piSystem = null;
            database = null;
            element = null;
            attribute = null;
            elementTemplate = null;
            attributeTemplate = null;

            if (String.IsNullOrEmpty(path))
                return false;

            try
            {
                AFObject afObject = AFObject.FindObject(path);
                if (afObject != null)
                {
                    piSystem = afObject.PISystem;
                    database = AFHelper.GetDatabase(afObject);

                    // For an attribute, element is its owning element and both templates stay
                    // null. For an attribute template, elementTemplate is its parent template.
                    // Otherwise elementTemplate is set only when the object is itself an element
                    // template.
                    element = afObject as AFElement;
                    attribute = afObject as AFAttribute;
                    if (attribute != null)
                        element = attribute.Element as AFElement;
                    else
                    {
                        attributeTemplate = afObject as AFAttributeTemplate;
                        if (attributeTemplate != null)
                            elementTemplate = attributeTemplate.ElementTemplate;
                        else
                            elementTemplate = afObject as AFElementTemplate;
                    }

                    return true;
                }
            }
            catch(Exception)
            {
            }
            // Reached both when nothing matches the path and after a swallowed exception.
            return false;
        }

        /// <summary>
        /// Parses clip path to PISystem, AFDB, AFElement, AFAttribute, AFElementTemplate
        /// </summary>
        public static void GetClipboardObject(string clip, out PISystem piSystem, out AFDatabase database, out AFElement element, out AFAttribute attribute, out AFElementTemplate elementTemplate, out AFAttributeTemplate attributeTemplate)
        {
            piSystem = null;
            database = null;
            element = null;
            attribute = null;
            elementTemplate = null;
            attributeTemplate = null;

            // Callers learn the outcome only from which outputs are non-null, because this method
            // returns nothing.
            if (String.IsNullOrEmpty(clip)) return;

            bool success = AFPersist.GetClipboardObjectFromPath(clip, out piSystem, out database, out element, out attribute, out elementTemplate, out attributeTemplate);
        }

        public static string ReplaceSpaceDelimiters(string persist)
        {
            // Null or empty input is returned unchanged. Otherwise, for example, "Pump%20A"
            // becomes "Pump A".
            if (String.IsNullOrEmpty(persist))
                return persist;

            persist = persist.Replace(ksSpaceDelimiter, " ");
            return persist;
        }

        public static object GetPIPersistObject(string persist)
        {
            // Empty input yields null without calling the restorer.
            if (String.IsNullOrEmpty(persist)) return null;

            persist = AFPersist.ReplaceSpaceDelimiters(persist);

            //Creates an object from its persist string.
            return AF.AFGlobalRestorer.RestoreObject(persist, null);
        }
    }
}
