/*
 * Declares a disposable reader that copies byte ranges from an image into caller buffers.
 */
using System;

namespace RecoverDesk
{
    public interface IImageReader : IDisposable
    {
        long Length { get; }
        int SectorSize { get; }

        int Read(long at, byte[] data, int offset, int count);
        string Identity { get; }
    }
}
