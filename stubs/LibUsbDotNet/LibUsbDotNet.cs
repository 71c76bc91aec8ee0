// This build's replacement of LibUsbDotNet, which NuGet does not serve here: only the members
// that src/AOAManager.cs calls, doing the work through libusb-1.0 (libusb-1.0.so.0) by DllImport.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public abstract class UsbDevice
    {
        // 버스의 모든 장치; libusb가 버스를 열지 못하면 빈 목록
        public static List<UsbRegistry> AllDevices
        {
            get { return LibUsbDevice.Scan(null, out IntPtr handle); }
        }

        // 열린 장치를 모두 닫고 libusb를 끝낸다; 다음 호출이 다시 시작한다
        public static void Exit()
        {
            LibUsbDevice.Shutdown();
        }

        public abstract bool IsOpen { get; }

        public abstract UsbRegistry UsbRegistryInfo { get; }

        public abstract void Close();

        public abstract bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred);

        public abstract UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);

        public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID);
    }

    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceID);

        bool ReleaseInterface(int interfaceID);
    }

    public class UsbEndpointWriter
    {
        private readonly LibUsbDevice device;
        private readonly byte endpoint;

        internal UsbEndpointWriter(LibUsbDevice device, byte endpoint)
        {
            this.device = device;
            this.endpoint = endpoint;
        }

        // 장치가 닫혔으면 true
        public bool IsDisposed
        {
            get { return !device.IsOpen; }
        }

        // Bulk 전송
        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            return (ErrorCode)LibUsbDevice.libusb_bulk_transfer(device.Handle, endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
        }
    }

    /// <summary>
    /// Has no members in this stub, so nothing can be read through it, unlike the LibUsbDotNet
    /// reader, which offers Read methods.
    /// </summary>
    public class UsbEndpointReader
    {
    }
}

namespace LibUsbDotNet.Main
{
    public class UsbRegistry
    {
        internal readonly byte Bus;
        internal readonly byte Address;

        internal UsbRegistry(int vid, int pid, byte bus, byte address)
        {
            Vid = vid;
            Pid = pid;
            Bus = bus;
            Address = address;
        }

        public int Vid { get; }

        public int Pid { get; }

        // 같은 버스 번호와 주소에 아직 있으면 true
        public bool IsAlive
        {
            get { return LibUsbDevice.Scan(null, out IntPtr handle).Exists(r => r.Bus == Bus && r.Address == Address); }
        }

        // Exit 뒤에도 버스 번호와 주소로 장치를 다시 찾아 연다
        public bool Open(out UsbDevice usbDevice)
        {
            LibUsbDevice.Scan(this, out IntPtr handle);
            usbDevice = handle == IntPtr.Zero ? null : new LibUsbDevice(this, handle);
            return usbDevice != null;
        }
    }

    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;

        /// <summary>
        /// The length argument is ignored and not stored in this stub, unlike LibUsbDotNet, whose
        /// UsbSetupPacket keeps it in a Length field.
        /// </summary>
        public UsbSetupPacket(byte requestType, byte request, short value, short index, short length)
        {
            RequestType = requestType;
            Request = request;
            Value = value;
            Index = index;
        }
    }

    /// <summary>
    /// Holds only three values in this stub, while LibUsbDotNet's UsbCtrlFlags also defines the
    /// class, standard and recipient bits.
    /// </summary>
    public enum UsbCtrlFlags : byte
    {
        Direction_Out = 0x00,
        RequestType_Vendor = 0x40,
        Direction_In = 0x80
    }

    /// <summary>
    /// Only Ep01 is defined in this stub, while LibUsbDotNet's WriteEndpointID lists Ep01 through
    /// Ep15.
    /// </summary>
    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01
    }

    /// <summary>
    /// Only Ep02 is defined in this stub, while LibUsbDotNet's ReadEndpointID lists Ep01 through
    /// Ep15.
    /// </summary>
    public enum ReadEndpointID : byte
    {
        Ep02 = 0x82
    }

    // 그 밖의 값은 libusb 오류 번호
    public enum ErrorCode
    {
        Success = 0,
        None = 0
    }
}

namespace LibUsbDotNet.LibUsb
{
    public class LibUsbDevice : UsbDevice, IUsbDevice
    {
        private const string Lib = "libusb-1.0.so.0";
        private static readonly List<LibUsbDevice> opened = new List<LibUsbDevice>();
        private static IntPtr context;
        private readonly UsbRegistry registry;
        internal IntPtr Handle;

        internal LibUsbDevice(UsbRegistry registry, IntPtr handle)
        {
            this.registry = registry;
            Handle = handle;
            opened.Add(this);
        }

        public override bool IsOpen
        {
            get { return Handle != IntPtr.Zero; }
        }

        public override UsbRegistry UsbRegistryInfo
        {
            get { return registry; }
        }

        // 닫힌 장치에서도 안전
        public override void Close()
        {
            if (IsOpen)
            {
                libusb_close(Handle);
                Handle = IntPtr.Zero;
                opened.Remove(this);
            }
        }

        public override bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            int result = libusb_control_transfer(Handle, setupPacket.RequestType, setupPacket.Request, (ushort)setupPacket.Value, (ushort)setupPacket.Index, buffer, (ushort)bufferLength, 1000);
            lengthTransferred = Math.Max(result, 0);
            return result >= 0;
        }

        public override UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this, (byte)writeEndpointID);
        }

        public override UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            // The requested endpoint is ignored in this stub, and the returned reader cannot read.
            return new UsbEndpointReader();
        }

        public bool SetConfiguration(byte config)
        {
            return IsOpen && libusb_set_configuration(Handle, config) == 0;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return IsOpen && libusb_claim_interface(Handle, interfaceID) == 0;
        }

        public bool ReleaseInterface(int interfaceID)
        {
            return IsOpen && libusb_release_interface(Handle, interfaceID) == 0;
        }

        // 버스를 훑어 목록을 만들고, wanted와 같은 버스 번호와 주소의 장치가 있으면 연다
        internal static List<UsbRegistry> Scan(UsbRegistry wanted, out IntPtr handle)
        {
            List<UsbRegistry> found = new List<UsbRegistry>();
            handle = IntPtr.Zero;
            if (context == IntPtr.Zero && libusb_init(out context) != 0)
            {
                context = IntPtr.Zero;
                return found;
            }

            int count = (int)libusb_get_device_list(context, out IntPtr list);
            for (int i = 0; i < count; i++)
            {
                IntPtr device = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                byte[] descriptor = new byte[18];
                libusb_get_device_descriptor(device, descriptor);
                UsbRegistry registry = new UsbRegistry(BitConverter.ToUInt16(descriptor, 8), BitConverter.ToUInt16(descriptor, 10), libusb_get_bus_number(device), libusb_get_device_address(device));
                found.Add(registry);
                if (wanted != null && wanted.Bus == registry.Bus && wanted.Address == registry.Address && libusb_open(device, out handle) != 0)
                {
                    handle = IntPtr.Zero;
                }
            }
            libusb_free_device_list(list, 1);
            return found;
        }

        internal static void Shutdown()
        {
            foreach (LibUsbDevice device in opened.ToArray())
            {
                device.Close();
            }
            if (context != IntPtr.Zero)
            {
                libusb_exit(context);
                context = IntPtr.Zero;
            }
        }

        [DllImport(Lib)] private static extern int libusb_init(out IntPtr context);
        [DllImport(Lib)] private static extern void libusb_exit(IntPtr context);
        [DllImport(Lib)] private static extern IntPtr libusb_get_device_list(IntPtr context, out IntPtr list);
        [DllImport(Lib)] private static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Lib)] private static extern int libusb_get_device_descriptor(IntPtr device, byte[] descriptor);
        [DllImport(Lib)] private static extern byte libusb_get_bus_number(IntPtr device);
        [DllImport(Lib)] private static extern byte libusb_get_device_address(IntPtr device);
        [DllImport(Lib)] private static extern int libusb_open(IntPtr device, out IntPtr handle);
        [DllImport(Lib)] private static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] private static extern int libusb_set_configuration(IntPtr handle, int configuration);
        [DllImport(Lib)] private static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] private static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] private static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request, ushort value, ushort index, byte[] data, ushort length, uint timeout);
        [DllImport(Lib)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
    }
}
