/*
 * Declares the ISQLParser2 COM interface, bound by its GUID and dispatch IDs. ParseSQL reports
 * success as a bool, and GetScript fills four ref values for a given alias.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace velriRio
{
    #region ISQLParser2 Interface
    [ComImport()]
    [TypeIdentifier()]
    [Guid("907FC0F2-4720-4748-8E4A-417B75AADD53")]
    public interface ISQLParser2
    {

        [DispId(201)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool ParseSQL([In, MarshalAs(UnmanagedType.BStr)] string ASQL, [DefaultParameterValue(0), In] int AType);

        /// <summary>
        /// Expression, Table, Field and IsAlias are passed in both directions, and the call may
        /// overwrite what the caller supplied.
        /// </summary>
        [DispId(202)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetScript([In, MarshalAs(UnmanagedType.BStr)] string AnAlias, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string Expression, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string Table, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string Field, [In, Out] ref bool IsAlias);
    }
    #endregion
}
