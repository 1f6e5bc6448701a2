/*
 * Turns raw DXGI device and surface pointers into the WinRT Direct3D interfaces that
 * Windows.Graphics.Capture uses, through two d3d11.dll exports, and makes capture items for a
 * window or a monitor handle through one shared Item helper. Each conversion checks the HRESULT,
 * wraps the returned pointer, then releases it.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace Garvedex;

internal static partial class Direct3DInterop
{
    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint device);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11SurfaceFromDXGISurface(nint dxgiSurface, out nint surface);

    public static IDirect3DDevice DeviceFrom(nint dxgiDevice)
    {
        // A failing HRESULT throws here, so abi is only wrapped after the native call succeeded.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var abi));
        // The finally releases the reference handed back through the out parameter, even when
        // wrapping throws.
        try { return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(abi); }
        finally { Marshal.Release(abi); }
    }

    public static IDirect3DSurface SurfaceFrom(nint dxgiSurface)
    {
        Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface, out var abi));
        try { return WinRT.MarshalInterface<IDirect3DSurface>.FromAbi(abi); }
        finally { Marshal.Release(abi); }
    }

    public static GraphicsCaptureItem ItemForWindow(nint window) => Item(3, window);

    public static GraphicsCaptureItem ItemForMonitor(nint monitor) => Item(4, monitor);

    private static readonly Guid CaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid CaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid DxgiAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid Texture2D = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
}
