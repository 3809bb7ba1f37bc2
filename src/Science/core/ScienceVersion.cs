using System;

namespace Science
{
    /// <summary> Marks a researchable class that is loaded automatically. </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class AutoLoadedResearchableAttribute : Attribute
    {
    }
}
