/*
 * Returns a barcode type and a bounding box. The request-based constructor copies both from the
 * BarcodeRequest, while the id-only constructors leave the box at zero and the type at its default
 * value.
 */
using System;

namespace RalmeNex.Imaging {
	[Serializable]
	public class BarcodeResponse : Response {
		private RecognitionTypes _barcodeType;
		private int _left = 0;
		private int _top = 0;
		private int _right = 0;
		private int _bottom = 0;

		public BarcodeResponse(string requestId) : this(requestId, false) { }

		public BarcodeResponse(string requestId, bool status) : base(requestId, status) { }

		/// <summary>
		/// The request must not be null, since its Id is read before the body runs.
		/// </summary>
		public BarcodeResponse(BarcodeRequest request, bool status) : base(request.Id, status) {
			_barcodeType = request.BarcodeType;
			_left = request.Left;
			_right = request.Right;
			_top = request.Top;
			_bottom = request.Bottom;
		}

		public RecognitionTypes BarcodeType {
			get {
				return _barcodeType;
			}
		}

		public int Left {
			get {
				return _left;
			}
		}

		public int Right {
			get {
				return _right;
			}
		}

		public int Top {
			get {
				return _top;
			}
		}

		public int Bottom {
			get {
				return _bottom;
			}
		}
	}
}
