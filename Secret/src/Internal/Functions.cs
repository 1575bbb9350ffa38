/*
 * Declares the P/Invoke entry points through which the binding reaches libsecret's global
 * password, attribute, schema and backend functions, all resolved against ImportResolver.Library.
 * Most operations come in two shapes: a synchronous call that takes a schema, an attributes table
 * and a cancellable pointer, and a finish call that takes the async result pointer from an
 * operation started elsewhere. Failures come back through an out ErrorOwnedHandle alongside a
 * bool, handle or pointer result. The handle types on each parameter and return value mark which
 * strings, tables and values the managed side owns and which it only borrows.
 */
using System;
using System.Runtime.InteropServices;
using GLib.Internal;

namespace Secret.Internal
{
    /// <summary>
    /// libsecret's global functions. Those that take an attributes table call the "v" forms
    /// (secret_password_lookupv_sync…), which the introspection data names without the "v".
    /// A cancellable and an async result are passed as their native pointers.
    /// </summary>
    public class Functions
    {
        /// <summary>
        /// The va argument is passed through untouched as a raw pointer, and the built table is
        /// returned in an owned handle.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_attributes_buildv")]
        public static extern HashTableOwnedHandle AttributesBuildv(SchemaHandle schema, IntPtr va);

        /// <summary>
        /// Returns false when the table does not fit the schema, and the reason is reported through
        /// error.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_attributes_validate")]
        public static extern bool AttributesValidate(SchemaHandle schema, HashTableHandle attributes, out ErrorOwnedHandle error);

        /// <summary>
        /// Unlike the other finish calls, the backend comes back as a bare IntPtr, so the caller
        /// must wrap it and manage its lifetime.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_backend_get_finish")]
        public static extern IntPtr BackendGetFinish(IntPtr result, out ErrorOwnedHandle error);

        /// <summary>
        /// Comparing an error's domain with this quark tells whether the error came from libsecret
        /// itself.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_error_get_quark")]
        public static extern uint ErrorGetQuark();

        /// <summary>
        /// The schema comes back unowned, so the caller must not free it.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_get_schema")]
        public static extern SchemaUnownedHandle GetSchema(SchemaType type);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_clear_finish")]
        public static extern bool PasswordClearFinish(IntPtr result, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_clearv_sync")]
        public static extern bool PasswordClearSync(SchemaHandle schema, HashTableHandle attributes, IntPtr cancellable, out ErrorOwnedHandle error);

        /// <summary>
        /// Takes a nullable handle, so a missing password can be passed, and the memory is cleared
        /// before it is released.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_free")]
        public static extern void PasswordFree(NullableUtf8StringHandle password);

        /// <summary>
        /// Returns the secret as a value handle rather than a string, so non-text secrets survive
        /// intact.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_lookup_binary_finish")]
        public static extern ValueOwnedHandle PasswordLookupBinaryFinish(IntPtr result, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_lookup_finish")]
        public static extern NonNullableUtf8StringOwnedHandle PasswordLookupFinish(IntPtr result, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_lookup_nonpageable_finish")]
        public static extern NonNullableUtf8StringOwnedHandle PasswordLookupNonpageableFinish(IntPtr result, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_lookupv_binary_sync")]
        public static extern ValueOwnedHandle PasswordLookupvBinarySync(SchemaHandle schema, HashTableHandle attributes, IntPtr cancellable, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_lookupv_nonpageable_sync")]
        public static extern NonNullableUtf8StringOwnedHandle PasswordLookupvNonpageableSync(SchemaHandle schema, HashTableHandle attributes, IntPtr cancellable, out ErrorOwnedHandle error);

        /// <summary>A null handle back, with no error, means no item matched.</summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_lookupv_sync")]
        public static extern NonNullableUtf8StringOwnedHandle PasswordLookupSync(SchemaHandle schema, HashTableHandle attributes, IntPtr cancellable, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_search_finish")]
        public static extern ListOwnedHandle PasswordSearchFinish(IntPtr result, out ErrorOwnedHandle error);

        /// <summary>
        /// The flags decide how the search treats matches, such as whether it returns every match
        /// and whether secrets are loaded.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_searchv_sync")]
        public static extern ListOwnedHandle PasswordSearchSync(SchemaHandle schema, HashTableHandle attributes, SearchFlags flags, IntPtr cancellable, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_store_finish")]
        public static extern bool PasswordStoreFinish(IntPtr result, out ErrorOwnedHandle error);

        /// <summary>
        /// A null collection selects the default collection, while the label is required.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_storev_binary_sync")]
        public static extern bool PasswordStoreBinarySync(SchemaHandle schema, HashTableHandle attributes, NullableUtf8StringHandle collection, NonNullableUtf8StringHandle label, ValueHandle value, IntPtr cancellable, out ErrorOwnedHandle error);

        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_storev_sync")]
        public static extern bool PasswordStoreSync(SchemaHandle schema, HashTableHandle attributes, NullableUtf8StringHandle collection, NonNullableUtf8StringHandle label, NonNullableUtf8StringHandle password, IntPtr cancellable, out ErrorOwnedHandle error);

        /// <summary>
        /// Overwrites the password's memory in place but does not release it, unlike PasswordFree.
        /// </summary>
        [DllImport(ImportResolver.Library, EntryPoint = "secret_password_wipe")]
        public static extern void PasswordWipe(NullableUtf8StringHandle password);
    }
}
