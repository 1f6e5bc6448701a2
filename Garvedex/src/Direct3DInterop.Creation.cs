using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace Garvedex;

internal static partial class Direct3DInterop
{
    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
        nint featureLevels, uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel,
        out nint context);

    private static readonly Guid DxgiDevice = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    private static readonly Guid Multithread = new("9B7E4E00-342C-4106-A19F-4F2704F689F0");

    /// <summary>A hardware D3D11 device with BGRA support, as WinRT's capture and encoding take it,
    /// protected for use from several threads: the frame pool's and the encoder's use it at once.</summary>
    public static unsafe IDirect3DDevice CreateDevice()
    {
        const int Hardware = 1;
        const uint BgraSupport = 0x20, SdkVersion = 7;
        Marshal.ThrowExceptionForHR(D3D11CreateDevice(0, Hardware, 0, BgraSupport, 0, 0, SdkVersion,
            out var device, out _, out var context));
        Marshal.Release(context);
        try
        {
            // ID3D10Multithread's SetMultithreadProtected (slot 5, past IUnknown's three, Enter and
            // Leave), turned on.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in Multithread, out var multithread));
            try { ((delegate* unmanaged[Stdcall]<nint, int, int>)(*(void***)multithread)[5])(multithread, 1); }
            finally { Marshal.Release(multithread); }
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in DxgiDevice, out var dxgi));
            try { return DeviceFrom(dxgi); }
            finally { Marshal.Release(dxgi); }
        }
        finally { Marshal.Release(device); }
    }

    /// <summary>
    /// IGraphicsCaptureItemInterop's CreateForWindow (slot 3) or CreateForMonitor (slot 4), past
    /// IUnknown's three: the capture item for that window or monitor.
    /// </summary>
    private static unsafe GraphicsCaptureItem Item(int slot, nint handle)
    {
        var factory = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem", CaptureItemInterop);
        var self = factory.ThisPtr;
        var iid = CaptureItem;
        nint result;
        var create = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(void***)self)[slot];
        Marshal.ThrowExceptionForHR(create(self, handle, &iid, &result));
        try { return GraphicsCaptureItem.FromAbi(result); }
        finally { Marshal.Release(result); }
    }
}
