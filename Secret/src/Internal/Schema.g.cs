// file generated from StaticClass.mustache

using System;
using System.Runtime.InteropServices;
using GLib.Internal;
using GObject.Internal;
using Secret.Internal;

namespace Secret.Internal
{
	public class Schema
	{
		[DllImport("Secret", EntryPoint = "secret_schema_newv")]
		public static extern SchemaOwnedHandle New(
			NonNullableUtf8StringHandle name,
			SchemaFlags flags,
			HashTableHandle attributeNamesAndTypes);

		[DllImport("Secret", EntryPoint = "secret_schema_get_type")]
		public static extern nuint GetGType();

		[DllImport("Secret", EntryPoint = "secret_schema_ref")]
		public static extern SchemaOwnedHandle Ref(SchemaHandle schema);

		[DllImport("Secret", EntryPoint = "secret_schema_unref")]
		public static extern void Unref(SchemaHandle schema);
	}
}
