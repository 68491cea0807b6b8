// Stand-in for the outside base library that holds MultiLanguageString; only what src/ calls.
using System;
using System.Globalization;
using System.Resources;

namespace Siemens.Automation.Basics
{
    /// <summary>
    /// A text looked up under its key in a resource class's resources, for the current UI culture.
    /// </summary>
    public class MultiLanguageString
    {
        private readonly string m_Key;
        private readonly Type m_ResourceType;

        public MultiLanguageString(string key, Type resourceType)
        {
            m_Key = key;
            m_ResourceType = resourceType;
        }

        public override string ToString()
        {
            return new ResourceManager(m_ResourceType).GetString(m_Key, CultureInfo.CurrentUICulture);
        }
    }
}
