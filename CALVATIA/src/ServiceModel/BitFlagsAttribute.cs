/*
 * Marker attribute for properties; it carries no data or behavior itself.
 */
using System;

namespace CALVATIA.ServiceModel
{
    [AttributeUsage(AttributeTargets.Property)]
    public class BitFlagsAttribute : Attribute
    {
    }
}
