/*
 * Declares a small subset of the DAO COM interfaces and enums as embedded interop types, so code
 * can open a Jet/Access database, run statements and read recordsets without the full interop
 * assembly. Typical use calls OpenDatabase on the engine, then Execute for commands or
 * OpenRecordset for queries. Fields are read while EOF is false, with MoveNext between rows, and
 * then the recordset and database are closed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;

namespace DAO
{
    /// <summary>
    /// The Guid and TypeIdentifier attributes make the runtime treat this interface as equivalent
    /// to DAO's own type, so a live COM object can be cast to it.
    /// </summary>
    [ComImport, Guid("00000021-0000-0010-8000-00AA006D2EA4"), TypeIdentifier]
    [DefaultMember("Workspaces")]
    public interface _DBEngine : _DAO
    {
        /// <summary>
        /// The Optional VARIANT parameters may be omitted, and the DispId lets late-bound callers
        /// reach the same member.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610809358)]
        Database OpenDatabase([In, MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.Struct), Optional, In] object Options, [MarshalAs(UnmanagedType.Struct), Optional, In] object ReadOnly, [MarshalAs(UnmanagedType.Struct), Optional, In] object Connect);
    }

    [ComImport, TypeIdentifier, Guid("00000071-0000-0010-8000-00AA006D2EA4"), DefaultMember("TableDefs")]
    public interface Database : _DAO
    {
        [DispId(1610809358)]
        void Close();

        [DispId(1610809359)]
        void Execute([In, MarshalAs(UnmanagedType.BStr)] string Query, [In, MarshalAs(UnmanagedType.Struct), Optional] object Options);

        [DispId(1610809383)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Recordset OpenRecordset([In, MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.Struct), Optional, In] object Type, [MarshalAs(UnmanagedType.Struct), Optional, In] object Options, [MarshalAs(UnmanagedType.Struct), Optional, In] object LockEdit);
    }

    [ComImport, DefaultMember("Fields"), Guid("00000031-0000-0010-8000-00AA006D2EA4"), TypeIdentifier]
    public interface Recordset : _DAO
    {
        bool EOF
        {
            [DispId(105)]
            get;
        }

        Fields Fields
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(0x85)]
        void Close();

        [DispId(143)]
        void MoveNext();
    }

    [TypeIdentifier("00025e01-0000-0000-c000-000000000046", "DAO.RecordsetOptionEnum")]
    public enum RecordsetOptionEnum
    {
        dbDenyWrite = 1,
        dbDenyRead = 2,
        dbReadOnly = 4,
        dbAppendOnly = 8,
        dbInconsistent = 16,
        dbConsistent = 32,
        dbSQLPassThrough = 64,
        dbFailOnError = 128,
        dbForwardOnly = 256,
        dbSeeChanges = 512,
        dbRunAsync = 1024,
        dbExecDirect = 2048
    }

    [TypeIdentifier("00025e01-0000-0000-c000-000000000046", "DAO.RecordsetTypeEnum")]
    public enum RecordsetTypeEnum
    {
        dbOpenTable = 1,
        dbOpenDynaset = 2,
        dbOpenSnapshot = 4,
        dbOpenForwardOnly = 8,
        dbOpenDynamic = 16
    }

    [ComImport, TypeIdentifier, Guid("00000053-0000-0010-8000-00AA006D2EA4")]
    public interface Fields : _DynaCollection, _Collection, System.Collections.IEnumerable
    {
        /// <summary>
        /// The indexer takes a VARIANT, so a field can be looked up by column name or by ordinal.
        /// </summary>
        Field this[[In, MarshalAs(UnmanagedType.Struct)] object Item]
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
