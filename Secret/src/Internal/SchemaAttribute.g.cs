// file generated from StaticClass.mustache

using System;
using System.Runtime.InteropServices;
using GLib.Internal;
using GObject.Internal;
using Secret.Internal;

namespace Secret.Internal
{
	public class SchemaAttribute
	{
		[DllImport("Secret", EntryPoint = "secret_schema_attribute_get_type")]
		public static extern nuint GetGType();
	}
}
