/*
 * Holds a private Bitmap copy of a caller's image together with a file name and an image count
 * kept by callers, and frees that copy on Dispose.
 */
using System;
using System.Drawing;

namespace RalmeNex.Imaging
{
    public class StreamingMultiPageTiff : IDisposable
    {
        private string _fileName = null;
        private Image _tiffImage = null;
        private int _imageCnt = 0;

        #region constructors

        public StreamingMultiPageTiff(string fileName, Image img)
            : base()
        {
            if(img == null)
            {
                throw new ArgumentNullException("img");
            }
            // A null, empty or whitespace-only name throws ArgumentNullException.
            if((string.IsNullOrEmpty(fileName)) || (string.IsNullOrWhiteSpace(fileName)))
            {
                throw new ArgumentNullException("fileName");
            }

            this._fileName = fileName;
            // Because this is a copy, disposing it here leaves the caller's image untouched, and
            // disposing the caller's image leaves this copy usable.
            _tiffImage = new Bitmap(img);
        }
        #endregion

        #region properties

        public Image Tiff
        {
            get { return _tiffImage; }
        }

        /// <summary>
        /// Starts at 0 and changes only through this setter; nothing in the class counts pages
        /// itself.
        /// </summary>
        public int ImageCount
        {
            get { return _imageCnt; }
            set { this._imageCnt = value; }
        }

        public string FileName
        {
            get { return _fileName; }
        }

        #endregion

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if(_tiffImage != null)
                    {
                        _tiffImage.Dispose();
                        // After disposal, Tiff returns null.
                        _tiffImage = null;
                    }
                }
                // Set even when disposing is false, so any later Dispose call does nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
