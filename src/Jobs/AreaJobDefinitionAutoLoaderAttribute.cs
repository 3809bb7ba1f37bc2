/*
 * Marker attribute for classes only, not inherited and carrying no data.
 */
using System;

namespace Jobs
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class AreaJobDefinitionAutoLoaderAttribute : Attribute
	{
	}
}
