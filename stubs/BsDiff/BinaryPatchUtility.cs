// Stands in for the bsdiff patch applier library, which no package registry serves here. Written
// from the patch format that the standard bsdiff tool writes: a 32 byte header ("BSDIFF40", the
// compressed control and diff block lengths, the new file's size), then the control, diff and extra
// blocks, each bzip2-compressed.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace BsDiff
{
    public static class BinaryPatchUtility
    {
        private const int HeaderSize = 32;

        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            byte[] _header = new byte[HeaderSize];
            using (Stream _patch = openPatchStream())
            {
                ReadExactly(_patch, _header, 0, HeaderSize);
            }
            if (System.Text.Encoding.ASCII.GetString(_header, 0, 8) != "BSDIFF40")
                throw new InvalidOperationException("Patch is not in the bsdiff format.");

            long _controlLength = ReadOffset(_header, 8);
            long _diffLength = ReadOffset(_header, 16);
            long _newSize = ReadOffset(_header, 24);
            if (_controlLength < 0 || _diffLength < 0 || _newSize < 0)
                throw new InvalidOperationException("Corrupt bsdiff header.");

            // This stub copies all of input into memory and builds the whole new file before
            // writing any of it, so input need not be seekable; the bsdiff library reads the old
            // file by setting input's position and writes the output in chunks.
            MemoryStream _oldCopy = new MemoryStream();
            input.CopyTo(_oldCopy);
            byte[] _old = _oldCopy.ToArray();
            byte[] _new = new byte[_newSize];

            // The three blocks are read side by side, each through its own stream.
            using (Stream _control = OpenBlock(openPatchStream, HeaderSize))
            using (Stream _diff = OpenBlock(openPatchStream, HeaderSize + _controlLength))
            using (Stream _extra = OpenBlock(openPatchStream, HeaderSize + _controlLength + _diffLength))
            {
                byte[] _triple = new byte[24];
                long _newPos = 0;
                long _oldPos = 0;
                while (_newPos < _newSize)
                {
                    ReadExactly(_control, _triple, 0, 24);
                    long _addLength = ReadOffset(_triple, 0);
                    long _copyLength = ReadOffset(_triple, 8);
                    long _seek = ReadOffset(_triple, 16);

                    if (_addLength < 0 || _newPos + _addLength > _newSize)
                        throw new InvalidOperationException("Corrupt bsdiff patch.");
                    ReadExactly(_diff, _new, (int)_newPos, (int)_addLength);
                    for (long i = 0; i < _addLength; i++)
                    {
                        if (_oldPos + i >= 0 && _oldPos + i < _old.Length)
                            _new[_newPos + i] += _old[_oldPos + i];
                    }
                    _newPos += _addLength;
                    _oldPos += _addLength;

                    if (_copyLength < 0 || _newPos + _copyLength > _newSize)
                        throw new InvalidOperationException("Corrupt bsdiff patch.");
                    ReadExactly(_extra, _new, (int)_newPos, (int)_copyLength);
                    _newPos += _copyLength;
                    _oldPos += _seek;
                }
            }
            output.Write(_new, 0, _new.Length);
        }

        private static Stream OpenBlock(Func<Stream> openPatchStream, long offset)
        {
            Stream _patch = openPatchStream();
            _patch.Seek(offset, SeekOrigin.Begin);
            return new BZip2InputStream(_patch);
        }

        // Offsets are stored as 8 little-endian bytes, the top bit of the last one being the sign.
        private static long ReadOffset(byte[] buffer, int start)
        {
            long _value = buffer[start + 7] & 0x7F;
            for (int i = 6; i >= 0; i--)
                _value = (_value << 8) | buffer[start + i];
            return (buffer[start + 7] & 0x80) != 0 ? -_value : _value;
        }

        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int _read = stream.Read(buffer, offset, count);
                if (_read <= 0)
                    throw new InvalidOperationException("Patch ends early.");
                offset += _read;
                count -= _read;
            }
        }
    }
}
