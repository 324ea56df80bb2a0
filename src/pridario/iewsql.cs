/*
 * Declares the IewSQL COM interface, bound by its GUID and dispatch IDs. LoadDb takes host,
 * database name, credentials, port, connection method, URL, encoding and quote character. GetTable
 * and GetView return IDispatch objects. The properties expose server type and version, schema,
 * registry path, quote character, table listing and SSL settings. Strings cross the boundary as
 * BSTRs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace pridario
{
    #region ewSQL Interface
    /// <summary>
    /// TypeIdentifier marks this as an embedded interop type matched by GUID. Member declaration
    /// order, not the DispId values, fixes the vtable slots for early-bound calls, so members must
    /// not be reordered.
    /// </summary>
    [ComImport()]
    [TypeIdentifier()]
    [Guid("AA43A2BE-D1E3-46D2-92D1-4A34F7650979")]
    public interface IewSQL
    {

        /// <summary>
        /// All nine arguments are required and in-only. Port is a plain 32-bit int, while every
        /// other value, including the password, is sent as a BSTR string.
        /// </summary>
        [DispId(201)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void LoadDb([In, MarshalAs(UnmanagedType.BStr)] string Host, [In, MarshalAs(UnmanagedType.BStr)] string DatabaseName, [In, MarshalAs(UnmanagedType.BStr)] string User, [In, MarshalAs(UnmanagedType.BStr)] string Password, [In] int Port, [In, MarshalAs(UnmanagedType.BStr)] string ConnectionMethod, [In, MarshalAs(UnmanagedType.BStr)] string URL, [In, MarshalAs(UnmanagedType.BStr)] string Encoding, [In, MarshalAs(UnmanagedType.BStr)] string QuoteChr);

        [DispId(202)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void UnLoadDb();

        /// <summary>
        /// ATableName is optional; the IDispatch result comes back as object and must be late-bound
        /// or cast by the caller.
        /// </summary>
        [DispId(203)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetTable([Optional, MarshalAs(UnmanagedType.BStr)] string ATableName);

        /// <summary>
        /// Write-only: there is no getter, so the value cannot be read back through this interface.
        /// </summary>
        [DispId(205)]
        string License
        {
            [DispId(205)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Read-only BSTR getter with no setter.
        /// </summary>
        [DispId(206)]
        string Error
        {
            [DispId(206)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(207)]
        string DatabaseNames
        {
            [DispId(207)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(209)]
        string ServerType
        {
            [DispId(209)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(209)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(210)]
        string RegPath
        {
            [DispId(210)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(210)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(213)]
        string DbQuote
        {
            [DispId(213)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Declared between DispIds 213 and 211, and this position sets its vtable slot, so it must
        /// stay where it is. Both the name and the SQL text are required.
        /// </summary>
        [DispId(214)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetView([In, MarshalAs(UnmanagedType.BStr)] string AName, [In, MarshalAs(UnmanagedType.BStr)] string ASQL);

        [DispId(211)]
        string ServerVersion
        {
            [DispId(211)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(212)]
        string Schema
        {
            [DispId(212)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(212)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Read-only int count with no setter.
        /// </summary>
        [DispId(215)]
        int TableCount
        {
            [DispId(215)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Index is a 32-bit int. The valid range comes from the COM object together with
        /// TableCount, and TableType takes the same index.
        /// </summary>
        [DispId(216)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string TableName([In] int Index);

        [DispId(217)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string TableType([In] int Index);

        /// <summary>
        /// This and the following SSL properties are read-write BSTR strings, each using one DispId
        /// for both its getter and its setter.
        /// </summary>
        [DispId(218)]
        string SsLCaCert
        {
            [DispId(218)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(218)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(219)]
        string SslCert
        {
            [DispId(219)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(219)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(220)]
        string SslCipherList
        {
            [DispId(220)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(220)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(221)]
        string SslKey
        {
            [DispId(221)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(221)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(222)]
        string SslMode
        {
            [DispId(222)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(222)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
    #endregion
}
