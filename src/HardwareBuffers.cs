/*
 * Wraps a Direct3D texture together with its file name, directory and full path, and keeps the
 * three in step whenever one of them is set. Both Load and Save take a folder, assign it to
 * DirectoryName, and then use FullPath. The other overloads can use the bare FileName instead.
 * Save copies a fixed 256x256 region of mip level 0 into a 32-bit ARGB bitmap and writes it as
 * PNG. Errors are caught and reported as a false return instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using Device = Microsoft.DirectX.Direct3D.Device;
using VertexBuffer = Microsoft.DirectX.Direct3D.VertexBuffer;
using IndexBuffer = Microsoft.DirectX.Direct3D.IndexBuffer;
using BufferUsage = Microsoft.DirectX.Direct3D.Usage;
using GraphicsStream = Microsoft.DirectX.GraphicsStream;

namespace BRITEREX
{
    #region Extended Texture class
    /// <summary>
    /// Not only wraps the texture, but keeps track of the filename
    /// </summary>
    public struct ExtendedTexture
    {
        public Microsoft.DirectX.Direct3D.Texture texture;
        /// <summary>
        /// When false, Save returns false instead of replacing a file that already exists at the
        /// target path.
        /// </summary>
        public bool overwrite;

        private string _FileName;
        private string _DirectoryName;
        private string _FullPath;

        /// <summary>
        /// The string fields of a default struct start as null, so they are set to empty strings
        /// before the setters compare them with "".
        /// </summary>
        private void DefaultFileNames()
        {
            if (_DirectoryName == null) _DirectoryName = "";
            if (_FullPath == null) _FullPath = "";
            if (_FileName == null) _FileName = "";
        }

        public string FileName
        {
            get { return _FileName; }
            set
            {
                try
                {
                    DefaultFileNames();
                    // FileName keeps only the last path component, but FullPath combines the
                    // directory with the whole value. For example, directory C:\t with value
                    // sub\a.png gives FullPath C:\t\sub\a.png and FileName a.png.
                    _FileName = Path.GetFileName(value);
                    if (_DirectoryName != "")
                    {
                        _FullPath = Path.Combine(_DirectoryName, value);
                    }
                    else
                    {
                        // With no directory set, FullPath is just the bare name.
                        _FullPath = _FileName;
                    }
                }
                catch (Exception)
                {
                    DefaultFileNames();
                }
            }
        }

        public string DirectoryName
        {
            get { return _DirectoryName; }
            set
            {
                try
                {
                    DefaultFileNames();
                    // The directory is stored as an absolute path, but FullPath is combined from
                    // the raw value, so it can still be relative. If no file name is set yet,
                    // FullPath is left unchanged.
                    _DirectoryName = Path.GetFullPath(value);
                    if (_FileName != "")
                    {
                        _FullPath = Path.Combine(value, _FileName);
                    }
                }
                catch (Exception)
                {
                    DefaultFileNames();
                }
            }
        }

        public string FullPath
        {
            get { return _FullPath; }
            set
            {
                try
                {
                    // Only FullPath is made absolute. DirectoryName and FileName come from the
                    // value as given.
                    _FullPath = Path.GetFullPath(value);
                    _DirectoryName = Path.GetDirectoryName(value);
                    _FileName = Path.GetFileName(value);
                }
                catch (Exception)
                {
                    // Fields assigned before the exception keep their new values, and only null
                    // fields are replaced with empty strings.
                    DefaultFileNames();
                }
            }
        }

        public bool Load(Device device, string folderName)
        {
            DirectoryName = folderName;
            return Load(device, true);
        }

        public bool Load(Device device, bool useFullPath)
        {
            try
            {
                string sPath = useFullPath ? FullPath : FileName;
                // If loading throws, texture keeps whatever it held before.
                texture = Microsoft.DirectX.Direct3D.TextureLoader.FromFile(device, sPath);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Save texture to a folder.
        /// </summary>
        /// notice the 256 fixed texture size
        public bool Save(Device device, string folderName)
        {
            DirectoryName = folderName;
            return Save(device, true);
        }
        public bool Save(Device device, bool useFullPath)
        {
            if (texture == null) return false;
            try
            {
                string sPath = useFullPath ? FullPath : FileName;
                if (!overwrite && File.Exists(sPath)) return false;

                // LockRectangle returns the row pitch in rp, but the loop below reads pixels one
                // after another without it, taking each row as 256 consecutive 32-bit values.
                int rp = 0;
                System.Drawing.Rectangle r = new Rectangle(0, 0, 256, 256);
                GraphicsStream gs = texture.LockRectangle(0, r, Microsoft.DirectX.Direct3D.LockFlags.ReadOnly, out rp);
                int pixelColorAsInt = 0;
                Bitmap bmp = new Bitmap(256, 256, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                for (int i = 0; i < bmp.Height; i++)
                {
                    for (int j = 0; j < bmp.Width; j++)
                    {
                        // Each 32-bit value read from the stream is used directly as an ARGB
                        // colour.
                        pixelColorAsInt = (int)(gs.Read(pixelColorAsInt.GetType()));
                        bmp.SetPixel(j, i, Color.FromArgb(pixelColorAsInt));
                    }
                }
                texture.UnlockRectangle(0);
                // The folder is created from DirectoryName even when sPath is the bare FileName.
                if (!Directory.Exists(DirectoryName))
                {
                    Directory.CreateDirectory(DirectoryName);
                }
                bmp.Save(sPath, System.Drawing.Imaging.ImageFormat.Png);

            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
    #endregion
}
