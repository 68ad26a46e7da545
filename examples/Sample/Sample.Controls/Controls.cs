/*
 * Declares the controls that the XAML completion tests look up. The assembly attribute maps the
 * presentation XML namespace to Sample.Controls, through an XmlnsDefinitionAttribute declared here
 * under the Microsoft.UI.Xaml namespace. Panel offers enum, bool and string properties and an
 * event.
 */
using System;

[assembly: Microsoft.UI.Xaml.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "Sample.Controls")]

namespace Microsoft.UI.Xaml
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class XmlnsDefinitionAttribute : Attribute
	{
		public XmlnsDefinitionAttribute(string xmlNamespace, string clrNamespace)
		{
			XmlNamespace = xmlNamespace;
			ClrNamespace = clrNamespace;
		}

		public string XmlNamespace { get; }
		public string ClrNamespace { get; }
	}
}

namespace Sample.Controls
{
	public enum Orientation
	{
		Horizontal,
		Vertical,
	}

	public class Grid
	{
		/// <summary>
		/// RowProperty paired with the static GetRow is the shape the host reports as the attached
		/// property Row.
		/// </summary>
		public static object RowProperty { get; } = new object();

		public static int GetRow(object element) => 0;

		public static void SetRow(object element, int value)
		{
		}
	}

	public class Panel
	{
		public Orientation Orientation { get; set; }
		public bool IsActive { get; set; }
		public string Title { get; set; } = "";

		public event EventHandler Loaded;
	}
}
