// Stand-in for Unity's UnityEngine.SystemInfo: facts about the machine, read from .NET; a server has no graphics device.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public static class SystemInfo
	{
		public static int graphicsDeviceVendorID
		{
			get
			{
				return 0;
			}
		}

		public static int graphicsDeviceID
		{
			get
			{
				return 0;
			}
		}

		public static string graphicsDeviceName
		{
			get
			{
				return "Null Device";
			}
		}

		public static GraphicsDeviceType graphicsDeviceType
		{
			get
			{
				return GraphicsDeviceType.Null;
			}
		}

		public static string graphicsDeviceVersion
		{
			get
			{
				return "NULL 1.0";
			}
		}

		public static int graphicsMemorySize
		{
			get
			{
				return 0;
			}
		}

		public static int graphicsShaderLevel
		{
			get
			{
				return 0;
			}
		}

		public static string operatingSystem
		{
			get
			{
				return RuntimeInformation.OSDescription;
			}
		}

		public static OperatingSystemFamily operatingSystemFamily
		{
			get
			{
				if (OperatingSystem.IsWindows())
				{
					return OperatingSystemFamily.Windows;
				}
				if (OperatingSystem.IsMacOS())
				{
					return OperatingSystemFamily.MacOSX;
				}
				if (OperatingSystem.IsLinux())
				{
					return OperatingSystemFamily.Linux;
				}
				return OperatingSystemFamily.Other;
			}
		}

		public static string processorType
		{
			get
			{
				return RuntimeInformation.ProcessArchitecture.ToString();
			}
		}

		public static int processorCount
		{
			get
			{
				return Environment.ProcessorCount;
			}
		}

		/// <summary>
		/// This is fixed at 0, while Unity reports the processor's frequency in MHz.
		/// </summary>
		public static int processorFrequency
		{
			get
			{
				return 0;
			}
		}

		public static int systemMemorySize
		{
			get
			{
				return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024L));
			}
		}
	}
}
