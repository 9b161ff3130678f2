using System.Runtime;

using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;

namespace Recon {
    public static class RuntimeBridge {
        public static object CopySurface(object frame) {
            // Returns the pending IAsyncOperation, not the bitmap; callers must await or poll it,
            // and the frame must stay undisposed until the copy completes.
            return SoftwareBitmap.CreateCopyFromSurfaceAsync(((Direct3D11CaptureFrame)frame).Surface);
        }
        public static object MakePool(object dev, object size) {
            return Direct3D11CaptureFramePool.CreateFreeThreaded((IDirect3DDevice)dev, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, (SizeInt32)size);
        }
        /// <summary>
        /// Keeps the same BGRA format and two buffers as MakePool, so frames look alike before and
        /// after a size change.
        /// </summary>
        public static void Resize(object pool, object dev, object size) {
            ((Direct3D11CaptureFramePool)pool).Recreate((IDirect3DDevice)dev, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, (SizeInt32)size);
        }
    }
}
