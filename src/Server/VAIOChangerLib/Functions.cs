/*
 * Drives a Windows medium changer (disc library) through SetupAPI device enumeration and
 * DeviceIoControl requests. Every operation reopens the device: InitChanger asks EnumerateDevices
 * for the interface path of the Nth present changer and opens it, then the caller marshals one
 * request structure into unmanaged memory, sends one control code built by CTL_CODE and closes the
 * handle. MountDisc chains GetDriveStatus and MoveMedium to unload a drive back to its source slot
 * before loading the requested slot. Results come back as 0 or small negative codes, and the only
 * shared state is the public static IOCTL fields that GetDriveStatus and MoveMedium overwrite
 * before use.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace VAIOChanger
{
    public class VAIOChgr
    {
        #region Definitions

        #region Constants

        /** Defines for CTL_CODE */

        public const UInt32 METHOD_BUFFERED = 0;
        public const UInt32 METHOD_IN_DIRECT = 1;
        public const UInt32 METHOD_OUT_DIRECT = 2;
        public const UInt32 METHOD_NEITHER = 3;

        /// <summary>
        /// Access values occupy bits 14 and 15 of a control code; combining read and write gives 3.
        /// </summary>
        public const UInt32 FILE_ANY_ACCESS = 0;
        public const UInt32 FILE_READ_ACCESS = (0x0001);
        public const UInt32 FILE_WRITE_ACCESS = (0x0002);


        /// <summary>
        /// EnumerateDevices ORs DIGCF_PRESENT with DIGCF_DEVICEINTERFACE (0x12), so only devices
        /// that are present and expose the requested interface are listed; the two interface
        /// constants share the value 0x10.
        /// </summary>
        public const UInt32 DIGCF_PRESENT        =0x00000002;
        public const UInt32 DIGCF_INTERFACEDEVICE  =0x00000010;
        public const UInt32 DIGCF_DEVICEINTERFACE = 0x00000010;
       
        /// <summary>
        /// Used both as the StringBuilder capacity and as the buffer size passed to
        /// SetupDiGetDeviceRegistryPropertyA, so the two must stay equal.
        /// </summary>
        public const int MAX_DEV_LEN = 1024;
        /// <summary>
        /// InitChanger opens with GENERIC_READ | GENERIC_WRITE, shares read access only, and uses
        /// OPEN_EXISTING so the call fails rather than creating anything when the path is wrong.
        /// </summary>
        public const UInt32 GENERIC_READ = 0x80000000;
        public const UInt32 FILE_SHARE_READ = 0x00000001;
        public const UInt32 GENERIC_WRITE = 0x40000000;
        public const UInt32 OPEN_EXISTING = 3; 
        
        /// <summary>
        /// Fixes the length of both volume ID arrays in CHANGER_ELEMENT_STATUS, contributing 72 of
        /// its 100 marshaled bytes.
        /// </summary>
        public const int MAX_VOLUME_ID_SIZE = 36;
        private const int MAX_VOLUME_TEMPLATE_SIZE = 40;
        private const int VENDOR_ID_LENGTH = 8;
        private const int PRODUCT_ID_LENGTH = 16;
        private const int REVISION_LENGTH = 4;
        private const int SERIAL_NUMBER_LENGTH = 32;

        #region Define Device Type values
        private const int FILE_DEVICE_BEEP = 1;
        private const int FILE_DEVICE_CD_ROM = 2;
        private const int FILE_DEVICE_CD_ROM_FILE_SYSTEM = 3;
        private const int FILE_DEVICE_CONTROLLER = 4;
        private const int FILE_DEVICE_DATALINK = 5;
        private const int FILE_DEVICE_DFS = 6;
        private const int FILE_DEVICE_DISK = 7;
        private const int FILE_DEVICE_DISK_FILE_SYSTEM = 8;
        private const int FILE_DEVICE_FILE_SYSTEM = 9;
        private const int FILE_DEVICE_INPORT_PORT = 10;
        private const int FILE_DEVICE_KEYBOARD = 11;
        private const int FILE_DEVICE_MAILSLOT = 12;
        private const int FILE_DEVICE_MIDI_IN = 13;
        private const int FILE_DEVICE_MIDI_OUT = 14;
        private const int FILE_DEVICE_MOUSE = 15;
        private const int FILE_DEVICE_MULTI_UNC_PROVIDER = 16;
        private const int FILE_DEVICE_NAMED_PIPE = 17;
        private const int FILE_DEVICE_NETWORK = 18;
        private const int FILE_DEVICE_NETWORK_BROWSER = 19;
        private const int FILE_DEVICE_NETWORK_FILE_SYSTEM = 20;
        private const int FILE_DEVICE_NULL = 21;
        private const int FILE_DEVICE_PARALLEL_PORT = 22;
        private const int FILE_DEVICE_PHYSICAL_NETCARD = 23;
        private const int FILE_DEVICE_PRINTER = 24;
        private const int FILE_DEVICE_SCANNER = 25;
        private const int FILE_DEVICE_SERIAL_MOUSE_PORT = 26;
        private const int FILE_DEVICE_SERIAL_PORT = 27;
        private const int FILE_DEVICE_SCREEN = 28;
        private const int FILE_DEVICE_SOUND = 29;
        private const int FILE_DEVICE_STREAMS = 30;
        private const int FILE_DEVICE_TAPE = 31;
        private const int FILE_DEVICE_TAPE_FILE_SYSTEM = 32;
        private const int FILE_DEVICE_TRANSPORT = 33;
        private const int FILE_DEVICE_UNKNOWN = 34;
        private const int FILE_DEVICE_VIDEO = 35;
        private const int FILE_DEVICE_VIRTUAL_DISK = 36;
        private const int FILE_DEVICE_WAVE_IN = 37;
        private const int FILE_DEVICE_WAVE_OUT = 38;
        private const int FILE_DEVICE_8042_PORT = 39;
        private const int FILE_DEVICE_NETWORK_REDIRECTOR = 40;
        private const int FILE_DEVICE_BATTERY = 41;
        private const int FILE_DEVICE_BUS_EXTENDER = 42;
        private const int FILE_DEVICE_MODEM = 43;
        private const int FILE_DEVICE_VDM = 44;
        private const int FILE_DEVICE_MASS_STORAGE = 45;
        private const int FILE_DEVICE_SMB = 46;
        private const int FILE_DEVICE_KS = 47;
        /// <summary>
        /// Device type 48 is the one both control codes in this class are built from, so it lands
        /// in bits 16 and up of each code.
        /// </summary>
        private const int FILE_DEVICE_CHANGER = 48;
        private const int FILE_DEVICE_SMARTCARD = 49;
        private const int FILE_DEVICE_ACPI = 50;
        private const int FILE_DEVICE_DVD = 51;
        private const int FILE_DEVICE_FULLSCREEN_VIDEO = 52;
        private const int FILE_DEVICE_DFS_FILE_SYSTEM = 53;
        private const int FILE_DEVICE_DFS_VOLUME = 54;
        private const int FILE_DEVICE_SERENUM = 55;
        private const int FILE_DEVICE_TERMSRV = 56;
        private const int FILE_DEVICE_KSEC = 57;
        private const int FILE_DEVICE_FIPS = 58;
        private const int FILE_DEVICE_INFINIBAND = 59;
        #endregion

        #region Define SCSI Changer IOCTLs
        private const int IOCTL_CHANGER_BASE = 48;

        /// <summary>
        /// These start as bare function numbers; GetDriveStatus and MoveMedium assign full CTL_CODE
        /// results into the read-element-status and move-medium fields before each use, while the
        /// others keep these values.
        /// </summary>
        public static UInt32 IOCTL_CHANGER_GET_PARAMETERS = 0;
        public static UInt32 IOCTL_CHANGER_GET_STATUS = 1;
        public static UInt32 IOCTL_CHANGER_GET_PRODUCT_DATA = 2;
        public static UInt32 IOCTL_CHANGER_READ_ELEMENT_STATUS = 5;
        public static UInt32 IOCTL_CHANGER_EXCHANGE_MEDIUM = 7;
        public static UInt32 IOCTL_CHANGER_MOVE_MEDIUM = 9;
        public static UInt32 IOCTL_CHANGER_REINITIALIZE_TRANSPORT = 10;
        public static UInt32 IOCTL_CHANGER_QUERY_VOLUME_TAGS = 11;

        #endregion

        #region Define Element Status Flags
        private const int ELEMENT_STATUS_FULL = (0x00000001);
        private const int ELEMENT_STATUS_IMPEXP = (0x00000002);
        private const int ELEMENT_STATUS_EXCEPT = (0x00000004);
        private const int ELEMENT_STATUS_ACCESS = (0x00000008);
        private const int ELEMENT_STATUS_EXENAB = (0x00000010);
        private const int ELEMENT_STATUS_INENAB = (0x00000020);
        private const int ELEMENT_STATUS_PRODUCT_DATA = (0x00000040);
        private const int ELEMENT_STATUS_LUN_VALID = (0x00001000);
        private const int ELEMENT_STATUS_ID_VALID = (0x00002000);
        private const int ELEMENT_STATUS_NOT_BUS = (0x00008000);
        private const int ELEMENT_STATUS_INVERT = (0x00400000);
        private const int ELEMENT_STATUS_SVALID = (0x00800000);
        private const int ELEMENT_STATUS_PVOLTAG = (0x10000000);
        private const int ELEMENT_STATUS_AVOLTAG = (0x20000000);
        #endregion

        #region Define Error Codes
        private const int ERROR_LABEL_UNREADABLE = 1;
        private const int ERROR_LABEL_QUESTIONABLE = 2;
        private const int ERROR_SLOT_NOT_PRESENT = 4;
        private const int ERROR_DRIVE_NOT_INSTALLED = 8;
        private const int ERROR_TRAY_MALFUNCTION = 16;
        private const int ERROR_INIT_STATUS_NEEDED = 17;
        private const UInt32 ERROR_UNHANDLED_ERROR = 0xffffffff;
        #endregion

        #endregion

        #region DLL Imports

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiClassGuidsFromNameA(
            string ClassN, ref Guid guids, UInt32 ClassNameSize, ref UInt32 ReqSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static IntPtr SetupDiGetClassDevsA(
            ref Guid ClassGuid, UInt32 Enumerator, IntPtr hwndParent, UInt32 Flags);

        /// <summary>
        /// SP_DEVINFO_DATA is a class, so it is passed as a pointer and its cbSize must be filled
        /// in before the call.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet, UInt32 MemberIndex, SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryPropertyA(
            IntPtr DeviceInfoSet, SP_DEVINFO_DATA DeviceInfoData, UInt32 Property,
                UInt32 PropertyRegDataType, StringBuilder PropertyBuffer,
                    UInt32 PropertyBufferSize, IntPtr RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern IntPtr SetupDiGetClassDevs(
           ref Guid gClass,
           [MarshalAs(UnmanagedType.LPStr)]string strEnumerator,
           IntPtr hParent,
           UInt32 nFlags);
       
        //SetupDiDestroyDeviceInfoList function deletes a device information set and frees all associated memory.
        [DllImport("setupapi.dll", SetLastError = true)]
      
        protected static extern int SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern bool SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet,
        SP_DEVINFO_DATA nDeviceInfoData, ref Guid gClass,
        UInt32 nIndex, out SP_DEVICE_INTERFACE_DATA oInterfaceData);
       
        /// <summary>
        /// This overload passes a null buffer and size 0 so the call reports the required size; the
        /// overload below receives the detail structure itself.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet,
        ref SP_DEVICE_INTERFACE_DATA oInterfaceData, IntPtr lpDeviceInterfaceDetailData,
        UInt32 nDeviceInterfaceDetailDataSize, ref UInt32 nRequiredSize,
        IntPtr lpDeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet,
        ref SP_DEVICE_INTERFACE_DATA oInterfaceData, ref DeviceInterfaceDetailData oDetailData,
        UInt32 nDeviceInterfaceDetailDataSize, ref UInt32 nRequiredSize,
        IntPtr lpDeviceInfoData);

        [DllImport("user32.dll", SetLastError = true)]
        protected static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        /// <summary>
        /// The path is marshaled as an ANSI string, matching the ANSI detail structure that
        /// EnumerateDevices reads the path from.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(
            [MarshalAs(UnmanagedType.LPStr)] string strName,
            UInt32 nAccess,
            UInt32 nShareMode,
            IntPtr lpSecurity,
            UInt32 nCreationFlags,
            UInt32 nAttributes,
            IntPtr lpTemplate);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int CloseHandle(IntPtr hFile);

       /// <summary>
       /// Buffers are raw pointers, so callers allocate unmanaged memory and copy structures in and
       /// out with Marshal themselves.
       /// </summary>
       [DllImport("Kernel32.dll", SetLastError = true)]
      

        public static extern bool DeviceIoControl(
            IntPtr hDevice,
            UInt32 IoControlCode,
            IntPtr lpInBuffer,
            UInt32 InBufferSize,
            IntPtr lpOutBuffer,
            UInt32 nOutBufferSize,
            ref UInt32 lpBytesReturned,
            IntPtr lpOverlapped);
        #endregion

        #region Structures
        public enum ELEMENT_TYPE : int
        {
            AllElements = 0, // Elements are not specified
            ChangerTransport = 1, // Transports only
            ChangerSlot = 2, // Slots only
            ChangerIEPort = 3, // On/Off Line Mailslots only
            ChangerDrive = 4, // Tape/Disc Drives Only
            ChangerDoor = 5, // Changer Door
            ChangerKeypad = 6, // Changer Keypad
            ChangerMaxElement = 7  // sentinal
        }

        /// <summary>
        /// With Pack = 1 this is 8 bytes: the enum marshals as a 4-byte int followed by the 4-byte
        /// address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CHANGER_ELEMENT
        {
            public ELEMENT_TYPE ElementType;
            public UInt32 ElementAddress;
        }


        /// <summary>
        /// 12 bytes: one 8-byte element followed by the 4-byte count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CHANGER_ELEMENT_LIST
        {
            public CHANGER_ELEMENT Element;
            public UInt32 NumberOfElements;
        }
        

        /// <summary>
        /// 16 bytes, because the bool marshals by default as a 4-byte Windows BOOL after the
        /// 12-byte list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CHANGER_READ_ELEMENT_STATUS
        {
            public CHANGER_ELEMENT_LIST ElementList;
            public bool VolumeTagInfo;
        }

        /// <summary>
        /// Declared as a class so Marshal.PtrToStructure can fill an existing instance; its
        /// marshaled size is 8 + 8 + 4 + 4 + 1 + 1 + 2 + 36 + 36 = 100 bytes, which GetDriveStatus
        /// uses as the output buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CHANGER_ELEMENT_STATUS
        {
            public CHANGER_ELEMENT Element;
            public CHANGER_ELEMENT SrcElementAddress;
            public UInt32 Flags;
            public UInt32 ExceptionCode;
            public byte TargetId;
            public byte Lun;
            public Int16 Reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_VOLUME_ID_SIZE)]
            public byte[] PrimaryVolumeID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_VOLUME_ID_SIZE)]
            public byte[] AlternateVolumeID;
        }

        /// <summary>
        /// A struct without StructLayout is sequential by default; three 8-byte elements plus a
        /// 4-byte bool give the 28 bytes MoveMedium sends.
        /// </summary>
        public struct CHANGER_MOVE_MEDIUM
        {
            public CHANGER_ELEMENT Transport;
            public CHANGER_ELEMENT Source;
            public CHANGER_ELEMENT Destination;
            public bool Flip;
        }
        #endregion

        #region Product data
        public struct CHANGER_PRODUCT_DATA
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = VENDOR_ID_LENGTH)]
            public byte[] VendorId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = PRODUCT_ID_LENGTH)]
            public byte[] ProductId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = REVISION_LENGTH)]
            public byte[] Revision;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIAL_NUMBER_LENGTH)]
            public byte[] SerialNumber;
            public byte DeviceType;
        }
        #endregion

        #region Device Interface Stuff

        /// <summary>
        /// As declared this marshals to 4 + 16 + 4 + 4 = 28 bytes, the value EnumerateDevices
        /// writes into cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public UInt32 Reserved;
        }
       /// <summary>
       /// With Pack = 1 the size follows pointer width: 28 bytes in a 32-bit process and 32 in a
       /// 64-bit one, and EnumerateDevices reads it through Marshal.SizeOf rather than hard-coding
       /// it.
       /// </summary>
       [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SP_DEVICE_INTERFACE_DATA
        {
            public Int32 Size;
            public Guid InterfaceClassGuid;
            public Int32 Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Being a struct it is sequential by default and marshals its path as 256 ANSI bytes after
        /// the 4-byte Size, so the returned path can hold at most 256 bytes.
        /// </summary>
        public struct DeviceInterfaceDetailData
        {
            public int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public Int32 Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String DevicePath;
        }

        /// <summary>
        /// Of these registry property codes, only SPDRP_PHYSICAL_DEVICE_OBJECT_NAME is requested in
        /// this class.
        /// </summary>
        public enum SPDRP : uint
        {
            SPDRP_DEVICEDESC = 0x00000000, // DeviceDesc (R/W)
            SPDRP_HARDWAREID = 0x00000001, // HardwareID (R/W)
            SPDRP_COMPATIBLEIDS = 0x00000002,  // CompatibleIDs (R/W)
            SPDRP_UNUSED0 = 0x00000003,  // unused
            SPDRP_SERVICE = 0x00000004,  // Service (R/W)
            SPDRP_UNUSED1 = 0x00000005,  // unused
            SPDRP_UNUSED2 = 0x00000006,  // unused
            SPDRP_CLASS = 0x00000007,  // Class (R--tied to ClassGUID)
            SPDRP_CLASSGUID = 0x00000008,  // ClassGUID (R/W)
            SPDRP_DRIVER = 0x00000009,  // Driver (R/W)
            SPDRP_CONFIGFLAGS = 0x0000000A,  // ConfigFlags (R/W)
            SPDRP_MFG = 0x0000000B,  // Mfg (R/W)
            SPDRP_FRIENDLYNAME = 0x0000000C,  // FriendlyName (R/W)
            SPDRP_LOCATION_INFORMATION = 0x0000000D,  // LocationInformation (R/W)
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,  // PhysicalDeviceObjectName (R)
            SPDRP_CAPABILITIES = 0x0000000F,  // Capabilities (R)
            SPDRP_UI_NUMBER = 0x00000010,  // UiNumber (R)
            SPDRP_UPPERFILTERS = 0x00000011,  // UpperFilters (R/W)
            SPDRP_LOWERFILTERS = 0x00000012,  // LowerFilters (R/W)
            SPDRP_BUSTYPEGUID = 0x00000013,  // BusTypeGUID (R)
            SPDRP_LEGACYBUSTYPE = 0x00000014,  // LegacyBusType (R)
            SPDRP_BUSNUMBER = 0x00000015,  // BusNumber (R)
            SPDRP_ENUMERATOR_NAME = 0x00000016,  // Enumerator Name (R)
            SPDRP_SECURITY = 0x00000017,  // Security (R/W, binary form)
            SPDRP_SECURITY_SDS = 0x00000018,  // Security (W, SDS form)
            SPDRP_DEVTYPE = 0x00000019,  // Device Type (R/W)
            SPDRP_EXCLUSIVE = 0x0000001A,  // Device is exclusive-access (R/W)
            SPDRP_CHARACTERISTICS = 0x0000001B,  // Device Characteristics (R/W)
            SPDRP_ADDRESS = 0x0000001C,  // Device Address (R)
            SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D,  // UiNumberDescFormat (R/W)
            SPDRP_DEVICE_POWER_DATA = 0x0000001E,  // Device Power Data (R)
            SPDRP_REMOVAL_POLICY = 0x0000001F,  // Removal Policy (R)
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020,  // Hardware Removal Policy (R)
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021,  // Removal Policy Override (RW)
            SPDRP_INSTALL_STATE = 0x00000022,  // Device Install State (R)
            SPDRP_LOCATION_PATHS = 0x00000023,  // Device Location Paths (R)
        }

        #endregion

        #region Mount Manager Internal Structures

        [StructLayout(LayoutKind.Sequential)]
        public class _MOUNTMGR_DRIVE_LETTER_INFORMATION
        {
            public bool DriveLetterWasAssigned;
            public char CurrentDriveLetter;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class _MOUNTMGR_DRIVE_LETTER_TARGET
        {
            private UInt16 DeviceNameLength;
            public char[] DeviceName;
        }

        #endregion

        #endregion

        #region Methods and Functions
        public IntPtr deviceinfoset = new IntPtr();


        public VAIOChgr()
        {
            return;
        }

        /// <summary>
        /// Packs the four fields into one 32-bit code; for example type 48, function 5, method 0
        /// and access 3 give 0x300000 | 0xC000 | 0x14 | 0 = 0x30C014.
        /// </summary>
        public static UInt32 CTL_CODE(UInt32 DeviceType, UInt32 Function, UInt32 Method, UInt32 Access)
        {
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        /// <summary>
        /// Returns 0 with an open handle the caller must pass to CloseHandle, -1 if enumeration
        /// failed, or -2 if opening failed, in which case m_hChanger is -1; serial keeps its
        /// default unless the path is long enough to carve one out.
        /// </summary>
        public static int InitChanger(int chgrnum, out string serial, out IntPtr m_hChanger)
        {
            serial = "000000000";
            IntPtr InvalidHandleValue = new IntPtr(-1);
            string strChangerName = "";
            int rv = 0;
            int i = 0;
            m_hChanger = InvalidHandleValue;
            // chgrnum is a zero-based index into the enumerated changers, so 0 opens the first one
            // found.
            rv = EnumerateDevices((uint)chgrnum, "MEDIUMCHANGER", ref strChangerName);
            if (rv < 0)
            {
                return (-1);
            }
            // The serial is taken as the 9 characters just before the last "#{" in the path; for
            // instance, with "#{" at index 40, Substring(31, 9) returns characters 31 to 39.
            i = strChangerName.LastIndexOf("#{");
            // Requiring an index above 20 keeps i - 9 inside the string and skips paths too short
            // to hold a serial.
            if (i > 20)
            {
                serial = strChangerName.Substring(i - 9, 9);
            }
            // If EnumerateDevices returned 0 without filling the name, this is called with the
            // empty string the caller supplied.
            m_hChanger = CreateFile(strChangerName,
            GENERIC_READ | GENERIC_WRITE,
            FILE_SHARE_READ,
            IntPtr.Zero,
            OPEN_EXISTING,
            0, 
            IntPtr.Zero);
            if (m_hChanger == InvalidHandleValue)
            {
                return (-2);
            }
            return 0;
        }

       

        /// <summary>
        /// Returns 0 on success, -3 if the device list could not be obtained, -4 if no device
        /// exists at DeviceIndex, -5 if the registry property read failed, and -6 if the interface
        /// could not be enumerated; each early return releases the list first.
        /// </summary>
        public static int EnumerateDevices(UInt32 DeviceIndex, string ClassName, ref string DeviceName)
        {
            Guid Mediumchanger = new Guid(0xCE5939AE, 0xebde, 0x11d0, 0xb1, 0x81, 0, 0, 0xf8, 0x75, 0x3e, 0xc4);
            Guid StGuid = new Guid(0x53f56310, 0xb6bf, 0x11d0, 0x94, 0xf2, 0, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b); // medium changer interfaces
            IntPtr hDevInfo;
                // Enumerator 0 and a zero window handle mean no filtering beyond the interface
                // GUID and the present and interface flags.
                hDevInfo = SetupDiGetClassDevsA(ref StGuid, 0, System.IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
                bool Status;

                // -1 is INVALID_HANDLE_VALUE; ToInt32 converts the handle before comparing.
                if (hDevInfo.ToInt32() != -1)
                {
                    SP_DEVINFO_DATA DeviceInfoData = new SP_DEVINFO_DATA();
                    // 28 is the marshaled size of SP_DEVINFO_DATA as declared here, which the API
                    // checks before writing into it.
                    DeviceInfoData.cbSize = 28;
                    DeviceInfoData.DevInst = 0;
                    DeviceInfoData.ClassGuid = Guid.Empty;
                    DeviceInfoData.Reserved = 0;
                    // DeviceIndex selects the device here and, below, the interface, so both
                    // lookups use the same position in the list.
                    Status = SetupDiEnumDeviceInfo(hDevInfo, DeviceIndex, DeviceInfoData);
                    if (Status == false)
                    {
                        SetupDiDestroyDeviceInfoList(hDevInfo);
                        DeviceName = "";
                        return (-4);
                    }
                    StringBuilder DesBuffer = new StringBuilder(MAX_DEV_LEN);
 
                    // A failure here aborts with -5 even though later steps do not take the buffer
                    // as input.
                    Status = SetupDiGetDeviceRegistryPropertyA(hDevInfo, DeviceInfoData, (uint)SPDRP.SPDRP_PHYSICAL_DEVICE_OBJECT_NAME, 0, DesBuffer, MAX_DEV_LEN, (IntPtr)0);

                    if (Status == false)
                    {
                        SetupDiDestroyDeviceInfoList(hDevInfo);
                        DeviceName = "";
                        return (-5);

                    }
                    SP_DEVICE_INTERFACE_DATA InterfaceData;
                    InterfaceData = new SP_DEVICE_INTERFACE_DATA();
                    InterfaceData.InterfaceClassGuid = Guid.Empty;
                    InterfaceData.Reserved = (IntPtr)0;
                    InterfaceData.Flags = 0;
                    // The API rejects the structure unless Size matches what it expects, so it is
                    // filled in before the call.
                    InterfaceData.Size = Marshal.SizeOf(InterfaceData);
                    // A null device-info argument enumerates interfaces across the whole set
                    // rather than for one device.
                    Status = SetupDiEnumDeviceInterfaces(hDevInfo, null, ref StGuid, DeviceIndex, out InterfaceData);
                   
                    if (Status == false)
                    {
                        SetupDiDestroyDeviceInfoList(hDevInfo);
                        DeviceName = "";
                        return (-6);
                    }
                    UInt32 nRequiredSize = 0;

                    // This first call is made only to learn nRequiredSize; it returns false when
                    // the buffer is too small, which is why the real read happens in the false
                    // branch.
                    bool fg = SetupDiGetDeviceInterfaceDetail(hDevInfo, ref InterfaceData, System.IntPtr.Zero, 0, ref nRequiredSize, System.IntPtr.Zero);
                   
                    if (fg == false)
                    {
                        DeviceInterfaceDetailData DetailData = new DeviceInterfaceDetailData();
                        DetailData.Size = 5;
                        // nRequiredSize from the first call is passed as the buffer size, and the
                        // path is read only if this second call succeeds.
                        fg = SetupDiGetDeviceInterfaceDetail(hDevInfo, ref InterfaceData, ref DetailData, nRequiredSize, ref nRequiredSize, System.IntPtr.Zero);
                        if (fg == true)
                        {
                            // When either detail call fails, DeviceName is left as passed in while
                            // the method still returns 0.
                            DeviceName = DetailData.DevicePath;
                        }
                    }
                  
                    // The device list is released on the success path too, so no SetupAPI handle
                    // outlives this call.
                    SetupDiDestroyDeviceInfoList(hDevInfo);
                }
                else
                {
                    DeviceName = "";
                    return (-3);
                }
                return (0);
        }

        public static int IsSlotFull(uint chgr, uint drv, ref uint slot)
        {
            return 0;
        }

        /// <summary>
        /// Reports whether a drive holds a disc taken from a slot: on 0, full is true with source
        /// set to that slot's address, or false with -1; -1 means the request failed and -2 means
        /// the changer could not be opened or returned no data.
        /// </summary>
        public static int GetDriveStatus(int chgr, int drv, ref bool full, ref int source)
        {
            IntPtr handle;
            string serial = "000000000";
            source = -1;
            full = false;
            IntPtr buffer = IntPtr.Zero;
            IntPtr status_buffer = IntPtr.Zero;
            uint length = 0;
            uint status_length = 0;
            if (InitChanger(chgr, out serial, out handle) < 0)
            {
                return (-2);
            }
            bool result = false;
            uint bytesReturned = 0;
            CHANGER_ELEMENT_LIST ceList = new CHANGER_ELEMENT_LIST();
            CHANGER_ELEMENT ce = new CHANGER_ELEMENT();
            CHANGER_ELEMENT_STATUS ces = new CHANGER_ELEMENT_STATUS();
            CHANGER_READ_ELEMENT_STATUS crs = new CHANGER_READ_ELEMENT_STATUS();
            // The request asks about exactly one element, the drive at address drv, without volume
            // tags.
            ce.ElementType = ELEMENT_TYPE.ChangerDrive;
            ce.ElementAddress = (uint)drv;
            ceList.NumberOfElements = 1;
            ceList.Element = ce;
            crs.ElementList = ceList;
            crs.VolumeTagInfo = false;
            ces.Element = ce;
            ces.Flags = 0;
            // length is 16 bytes and status_length 100 bytes, from the marshaled sizes of the two
            // types.
            length = (uint)Marshal.SizeOf(crs);
            status_length = (uint)Marshal.SizeOf(ces);
            buffer = Marshal.AllocHGlobal((int)length);
            Marshal.StructureToPtr(crs, buffer, true);
            status_buffer = Marshal.AllocHGlobal((int)status_length);
            
            // Builds 0x30C014 with read and write access, replacing the bare value 5 held in the
            // static field.
            IOCTL_CHANGER_READ_ELEMENT_STATUS = VAIOChgr.CTL_CODE(FILE_DEVICE_CHANGER, 5, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
            
            result = DeviceIoControl(handle, IOCTL_CHANGER_READ_ELEMENT_STATUS, buffer, length, status_buffer, status_length, ref bytesReturned, IntPtr.Zero);
            // The handle is closed before the result is examined, so every exit after this point
            // has already released it.
            CloseHandle(handle);
            if (result == false)
            {
                return (-1);
            }
            // A successful call that returns no bytes is reported as -2, the same code as an open
            // failure.
            if (bytesReturned > 0)
            {
                // Because ces is a class, this overload fills the existing instance in place.
                Marshal.PtrToStructure(status_buffer, ces);
                // Fullness is judged by whether the status names a slot as the medium's source;
                // any other source type is reported as empty.
                if (ces.SrcElementAddress.ElementType == ELEMENT_TYPE.ChangerSlot)
                {
                    full = true;
                    source = (int)ces.SrcElementAddress.ElementAddress;
                    return (0);
                }
                source = -1;
                full = false;
                return (0);
            }
            else
            {
                return (-2);
            }
        }

        /// <summary>
        /// Loads the disc from slot into drive drv, first moving any disc already in the drive back
        /// to the slot it came from; errors from either helper are returned unchanged.
        /// </summary>
        public static int MountDisc(int chgr, int drv, int slot)
        {
            int rv = 0;
            int disc_slot = -1;
            bool full = false;
            // For example, if drive 0 holds the disc from slot 3 and slot 7 is requested,
            // GetDriveStatus yields full = true and disc_slot = 3.
            rv = GetDriveStatus(chgr, drv, ref full, ref  disc_slot);
            if (rv < 0) return rv;
            // With a source slot known, the loaded disc is returned to it, so in the example it
            // moves from drive 0 to slot 3.
            if (full==true)
            {
                if (disc_slot >= 0)
                {
                    rv = MoveMedium(chgr, ELEMENT_TYPE.ChangerDrive, drv, ELEMENT_TYPE.ChangerSlot, disc_slot);
                }
            }
            if(rv<0) return rv;
            // Then the requested slot is moved into the drive, slot 7 to drive 0 in the example;
            // if slot equals disc_slot, the disc is simply put back and reloaded.
            rv = MoveMedium(chgr, ELEMENT_TYPE.ChangerSlot, slot, ELEMENT_TYPE.ChangerDrive, drv);
            return rv;
        }

        /// <summary>
        /// Opens the changer, asks it to move one medium from the source element to the target
        /// element, and closes the handle; returns 0 on success, -1 if the request failed, or -2 if
        /// the changer could not be opened.
        /// </summary>
        public static int MoveMedium(int chgr, ELEMENT_TYPE source, int source_address, 
            ELEMENT_TYPE target, int target_address)
        {
            IntPtr hHandle = (IntPtr)0;
            bool result=false;
            string serial = "000000000";
		    uint bytesReturned = 0;
		    IntPtr buffer; 
            uint length=0;
		    CHANGER_MOVE_MEDIUM ce;
            if (InitChanger(chgr, out serial, out hHandle) < 0)
            {
                return (-2);
            }
            // Builds 0x304024 (type 48, function 9, read access only), replacing the bare value 9
            // held in the static field.
            IOCTL_CHANGER_MOVE_MEDIUM = VAIOChgr.CTL_CODE(FILE_DEVICE_CHANGER, 9, METHOD_BUFFERED, FILE_READ_ACCESS);

            ce.Source.ElementAddress = (uint)source_address;
            ce.Source.ElementType = source;
            ce.Destination.ElementAddress = (uint)target_address;
            ce.Destination.ElementType = target;
            ce.Flip = false;
            // The move is carried out by the transport at address 0, and the medium is never
            // flipped.
            ce.Transport.ElementAddress = 0;
            ce.Transport.ElementType = ELEMENT_TYPE.ChangerTransport;
            // 28 bytes, the size of CHANGER_MOVE_MEDIUM; no output buffer is needed, so zero
            // output length is passed below.
            length = (uint)Marshal.SizeOf(ce);
            buffer = Marshal.AllocHGlobal((int)length);
            Marshal.StructureToPtr(ce, buffer, true);
            result = DeviceIoControl(hHandle, IOCTL_CHANGER_MOVE_MEDIUM, buffer, length, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);
            if (result == true)
            {
                CloseHandle(hHandle);
                return (0);
            }
            // The handle is closed on both outcomes before returning.
            CloseHandle(hHandle);
            return (-1);
        }
        #endregion

    }
}
