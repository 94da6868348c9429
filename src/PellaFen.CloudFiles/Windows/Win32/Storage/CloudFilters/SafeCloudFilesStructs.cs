using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.CorrelationVector;

namespace Windows.Win32.Storage.CloudFilters
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_CANCEL_FLAGS : int
    {
        CF_CALLBACK_CANCEL_FLAG_NONE = 0,
        CF_CALLBACK_CANCEL_FLAG_IO_TIMEOUT = 1,
        CF_CALLBACK_CANCEL_FLAG_IO_ABORTED = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_CLOSE_COMPLETION_FLAGS : int
    {
        CF_CALLBACK_CLOSE_COMPLETION_FLAG_NONE = 0,
        CF_CALLBACK_CLOSE_COMPLETION_FLAG_DELETED = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS : int
    {
        CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_NONE = 0,
        CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_BACKGROUND = 1,
        CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_DEHYDRATED = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_DEHYDRATE_FLAGS : int
    {
        CF_CALLBACK_DEHYDRATE_FLAG_NONE = 0,
        CF_CALLBACK_DEHYDRATE_FLAG_BACKGROUND = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal enum CF_CALLBACK_DEHYDRATION_REASON
    {
        CF_CALLBACK_DEHYDRATION_REASON_NONE = 0,
        CF_CALLBACK_DEHYDRATION_REASON_USER_MANUAL = 1,
        CF_CALLBACK_DEHYDRATION_REASON_SYSTEM_LOW_SPACE = 2,
        CF_CALLBACK_DEHYDRATION_REASON_SYSTEM_INACTIVITY = 3,
        CF_CALLBACK_DEHYDRATION_REASON_SYSTEM_OS_UPGRADE = 4,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_DELETE_COMPLETION_FLAGS : int
    {
        CF_CALLBACK_DELETE_COMPLETION_FLAG_NONE = 0,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_DELETE_FLAGS : int
    {
        CF_CALLBACK_DELETE_FLAG_NONE = 0,
        CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY = 1,
        CF_CALLBACK_DELETE_FLAG_IS_UNDELETE = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_FETCH_DATA_FLAGS : int
    {
        CF_CALLBACK_FETCH_DATA_FLAG_NONE = 0,
        CF_CALLBACK_FETCH_DATA_FLAG_RECOVERY = 1,
        CF_CALLBACK_FETCH_DATA_FLAG_EXPLICIT_HYDRATION = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS : int
    {
        CF_CALLBACK_FETCH_PLACEHOLDERS_FLAG_NONE = 0,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct CF_CALLBACK_INFO
    {
        internal uint StructSize;

        internal CF_CONNECTION_KEY ConnectionKey;

        internal unsafe void* CallbackContext;

        internal PCWSTR VolumeGuidName;

        internal PCWSTR VolumeDosName;

        internal uint VolumeSerialNumber;

        internal long SyncRootFileId;

        internal unsafe void* SyncRootIdentity;

        internal uint SyncRootIdentityLength;

        internal long FileId;

        internal long FileSize;

        internal unsafe void* FileIdentity;

        internal uint FileIdentityLength;

        internal PCWSTR NormalizedPath;

        internal long TransferKey;

        internal byte PriorityHint;

        internal unsafe CORRELATION_VECTOR* CorrelationVector;

        internal unsafe CF_PROCESS_INFO* ProcessInfo;

        internal long RequestKey;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_OPEN_COMPLETION_FLAGS : int
    {
        CF_CALLBACK_OPEN_COMPLETION_FLAG_NONE = 0,
        CF_CALLBACK_OPEN_COMPLETION_FLAG_PLACEHOLDER_UNKNOWN = 1,
        CF_CALLBACK_OPEN_COMPLETION_FLAG_PLACEHOLDER_UNSUPPORTED = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct CF_CALLBACK_PARAMETERS
    {
        internal uint ParamSize;

        internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union Anonymous;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._Cancel_e__Struct Cancel;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._FetchData_e__Struct FetchData;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._ValidateData_e__Struct ValidateData;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._FetchPlaceholders_e__Struct FetchPlaceholders;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._OpenCompletion_e__Struct OpenCompletion;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._CloseCompletion_e__Struct CloseCompletion;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._Dehydrate_e__Struct Dehydrate;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._DehydrateCompletion_e__Struct DehydrateCompletion;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._Delete_e__Struct Delete;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._DeleteCompletion_e__Struct DeleteCompletion;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._Rename_e__Struct Rename;

            [FieldOffset(0)]
            internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._RenameCompletion_e__Struct RenameCompletion;

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _Cancel_e__Struct
            {
                internal CF_CALLBACK_CANCEL_FLAGS Flags;

                internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._Cancel_e__Struct._Anonymous_e__Union Anonymous;
                
                [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
                [StructLayout(LayoutKind.Explicit)]
                internal struct _Anonymous_e__Union
                {
                    [FieldOffset(0)]
                    internal CF_CALLBACK_PARAMETERS._Anonymous_e__Union._Cancel_e__Struct._Anonymous_e__Union._FetchData_e__Struct FetchData;

                    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
                    internal struct _FetchData_e__Struct
                    {
                        internal long FileOffset;

                        internal long Length;
                    }
                }
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _CloseCompletion_e__Struct
            {
                internal CF_CALLBACK_CLOSE_COMPLETION_FLAGS Flags;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _DehydrateCompletion_e__Struct
            {
                internal CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS Flags;

                internal CF_CALLBACK_DEHYDRATION_REASON Reason;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _Dehydrate_e__Struct
            {
                internal CF_CALLBACK_DEHYDRATE_FLAGS Flags;

                internal CF_CALLBACK_DEHYDRATION_REASON Reason;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _DeleteCompletion_e__Struct
            {
                internal CF_CALLBACK_DELETE_COMPLETION_FLAGS Flags;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _Delete_e__Struct
            {
                internal CF_CALLBACK_DELETE_FLAGS Flags;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _FetchData_e__Struct
            {
                internal CF_CALLBACK_FETCH_DATA_FLAGS Flags;

                internal long RequiredFileOffset;

                internal long RequiredLength;

                internal long OptionalFileOffset;

                internal long OptionalLength;

                internal long LastDehydrationTime;

                internal CF_CALLBACK_DEHYDRATION_REASON LastDehydrationReason;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _FetchPlaceholders_e__Struct
            {
                internal CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS Flags;

                internal PCWSTR Pattern;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _OpenCompletion_e__Struct
            {
                internal CF_CALLBACK_OPEN_COMPLETION_FLAGS Flags;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _RenameCompletion_e__Struct
            {
                internal CF_CALLBACK_RENAME_COMPLETION_FLAGS Flags;

                internal PCWSTR SourcePath;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _Rename_e__Struct
            {
                internal CF_CALLBACK_RENAME_FLAGS Flags;

                internal PCWSTR TargetPath;
            }

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
            internal struct _ValidateData_e__Struct
            {
                internal CF_CALLBACK_VALIDATE_DATA_FLAGS Flags;

                internal long RequiredFileOffset;

                internal long RequiredLength;
            }
        }
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct CF_CALLBACK_REGISTRATION
    {
        internal CF_CALLBACK_TYPE Type;

        internal unsafe delegate* unmanaged[Stdcall]<CF_CALLBACK_INFO*, CF_CALLBACK_PARAMETERS*, void> Callback;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_RENAME_COMPLETION_FLAGS : int
    {
        CF_CALLBACK_RENAME_COMPLETION_FLAG_NONE = 0,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_RENAME_FLAGS : int
    {
        CF_CALLBACK_RENAME_FLAG_NONE = 0,
        CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY = 1,
        CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE = 2,
        CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE = 4,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal enum CF_CALLBACK_TYPE
    {
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_VALIDATE_DATA = 1,
        CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
        CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3,
        CF_CALLBACK_TYPE_CANCEL_FETCH_PLACEHOLDERS = 4,
        CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION = 5,
        CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION = 6,
        CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE = 7,
        CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION = 8,
        CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
        CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION = 10,
        CF_CALLBACK_TYPE_NOTIFY_RENAME = 11,
        CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION = 12,
        CF_CALLBACK_TYPE_NONE = -1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CALLBACK_VALIDATE_DATA_FLAGS : int
    {
        CF_CALLBACK_VALIDATE_DATA_FLAG_NONE = 0,
        CF_CALLBACK_VALIDATE_DATA_FLAG_EXPLICIT_HYDRATION = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CONNECT_FLAGS : int
    {
        CF_CONNECT_FLAG_NONE = 0,
        CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 2,
        CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 4,
        CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION = 8,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CONVERT_FLAGS : int
    {
        CF_CONVERT_FLAG_NONE = 0,
        CF_CONVERT_FLAG_MARK_IN_SYNC = 1,
        CF_CONVERT_FLAG_DEHYDRATE = 2,
        CF_CONVERT_FLAG_ENABLE_ON_DEMAND_POPULATION = 4,
        CF_CONVERT_FLAG_ALWAYS_FULL = 8,
        CF_CONVERT_FLAG_FORCE_CONVERT_TO_CLOUD_FILE = 16,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_CREATE_FLAGS : int
    {
        CF_CREATE_FLAG_NONE = 0,
        CF_CREATE_FLAG_STOP_ON_ERROR = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_DEHYDRATE_FLAGS : int
    {
        CF_DEHYDRATE_FLAG_NONE = 0,
        CF_DEHYDRATE_FLAG_BACKGROUND = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct CF_FILE_RANGE
    {
        internal long StartingOffset;
        internal long Length;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct CF_FS_METADATA
    {
        internal FILE_BASIC_INFO BasicInfo;
        internal long FileSize;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_HARDLINK_POLICY : int
    {
        CF_HARDLINK_POLICY_NONE = 0,
        CF_HARDLINK_POLICY_ALLOWED = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct CF_HYDRATION_POLICY
    {
        internal CF_HYDRATION_POLICY_PRIMARY Primary;

        internal CF_HYDRATION_POLICY_MODIFIER Modifier;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_HYDRATION_POLICY_MODIFIER : ushort
    {
        CF_HYDRATION_POLICY_MODIFIER_NONE = 0,
        CF_HYDRATION_POLICY_MODIFIER_VALIDATION_REQUIRED = 1,
        CF_HYDRATION_POLICY_MODIFIER_STREAMING_ALLOWED = 2,
        CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED = 4,
        CF_HYDRATION_POLICY_MODIFIER_ALLOW_FULL_RESTART_HYDRATION = 8,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal enum CF_HYDRATION_POLICY_PRIMARY : ushort
    {
        CF_HYDRATION_POLICY_PARTIAL = 0,
        CF_HYDRATION_POLICY_PROGRESSIVE = 1,
        CF_HYDRATION_POLICY_FULL = 2,
        CF_HYDRATION_POLICY_ALWAYS_FULL = 3,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_INSYNC_POLICY : uint
    {
        CF_INSYNC_POLICY_NONE = 0,
        CF_INSYNC_POLICY_TRACK_FILE_CREATION_TIME = 1,
        CF_INSYNC_POLICY_TRACK_FILE_READONLY_ATTRIBUTE = 2,
        CF_INSYNC_POLICY_TRACK_FILE_HIDDEN_ATTRIBUTE = 4,
        CF_INSYNC_POLICY_TRACK_FILE_SYSTEM_ATTRIBUTE = 8,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_CREATION_TIME = 16,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_READONLY_ATTRIBUTE = 32,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_HIDDEN_ATTRIBUTE = 64,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_SYSTEM_ATTRIBUTE = 128,
        CF_INSYNC_POLICY_TRACK_FILE_LAST_WRITE_TIME = 256,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_LAST_WRITE_TIME = 512,
        CF_INSYNC_POLICY_TRACK_FILE_ALL = 5592335,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_ALL = 11184880,
        CF_INSYNC_POLICY_TRACK_ALL = 16777215,
        CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE = 2147483648,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal enum CF_IN_SYNC_STATE : int
    {
        CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
        CF_IN_SYNC_STATE_IN_SYNC = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_OPEN_FILE_FLAGS : int
    {
        CF_OPEN_FILE_FLAG_NONE = 0,
        CF_OPEN_FILE_FLAG_EXCLUSIVE = 1,
        CF_OPEN_FILE_FLAG_WRITE_ACCESS = 2,
        CF_OPEN_FILE_FLAG_DELETE_ACCESS = 4,
        CF_OPEN_FILE_FLAG_FOREGROUND = 8,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_OPERATION_ACK_DATA_FLAGS : int
    {
        CF_OPERATION_ACK_DATA_FLAG_NONE = 0,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_OPERATION_ACK_DEHYDRATE_FLAGS : int
    {
        CF_OPERATION_ACK_DEHYDRATE_FLAG_NONE = 0,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_OPERATION_ACK_DELETE_FLAGS : int
    {
        CF_OPERATION_ACK_DELETE_FLAG_NONE = 0,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    [Flags]
    internal enum CF_OPERATION_ACK_RENAME_FLAGS : int
    {
        CF_OPERATION_ACK_RENAME_FLAG_NONE = 0,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct CF_OPERATION_INFO
    {
        internal uint StructSize;

        internal CF_OPERATION_TYPE Type;

        internal CF_CONNECTION_KEY ConnectionKey;

        internal long TransferKey;

        internal unsafe CORRELATION_VECTOR* CorrelationVector;

        internal unsafe CF_SYNC_STATUS* SyncStatus;

        internal long RequestKey;
    }
}
