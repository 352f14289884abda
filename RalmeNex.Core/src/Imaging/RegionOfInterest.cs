/*
 * Describes a named rectangular region by its left, top, right and bottom edges, with an optional
 * start position and character count that default to -1. Equality and hashing look only at the
 * four edges, and equality also checks the runtime type. As a result, regions with different names
 * or character spans compare equal. The private Tuple struct folds the edges into one hash, and
 * the equality operators route through Equals.
 */
using System;
using System.Drawing;

namespace RalmeNex.Imaging
{
    [Serializable()]
    public class RegionOfInterest
    {
        // Custom "GetHashCode-friendly" Tuple Struct
        struct Tuple<T1, T2, T3, T4>
        {
            /// <summary>
            /// Computed once in the constructor and returned as is by GetHashCode.
            /// </summary>
            private readonly int hash;
            
            public Tuple(T1 element1, T2 element2, T3 element3, T4 element4)
            {
                unchecked 
                {
                    // Seeds with 17 and multiplies by 23 before adding each element, so element
                    // order changes the hash; unchecked lets the arithmetic wrap instead of
                    // throwing on overflow.
                    hash = 17;
                    hash = hash * 23 + element1.GetHashCode();
                    hash = hash * 23 + element2.GetHashCode();
                    hash = hash * 23 + element3.GetHashCode();
                    hash = hash * 23 + element4.GetHashCode();
                }
            }

            public override int GetHashCode()
            {
                return hash;
            }
        }

		private string _name = string.Empty;
        private int _left = 0;
		private int _top = 0;
		private int _right = 0;
		private int _bottom = 0;
    	/// <summary>
    	/// -1 marks a region with no character span; the five-argument constructor passes -1 for
    	/// both.
    	/// </summary>
    	private int _startPos = -1;
        private int _numChars = -1;
                
        public RegionOfInterest(string name, int left, int top, int right, int bottom, int startPos, int numChars)
		{
			_name = name;
			_left = left;
			_top = top;
			_right = right;
			_bottom = bottom;
            _startPos = startPos;
            _numChars = numChars;
		}

		public RegionOfInterest(string name, int left, int top, int right, int bottom)
            : this(name, left, top, right, bottom, -1, -1)
        {
        }
		
		public string Name 
		{
			get
			{ 
				return _name; 
			}
			protected set
			{
                _name = value;
			}
		}
		
		public int Left
		{
			get
			{ 
				return _left; 
			}
			protected set
			{
                _left = value;
			}
		}

		public int Top
		{
			get
			{ 
				return _top; 
			}
			protected set
			{
                _top = value;
			}
		}

		public int Right
		{
			get
			{ 
				return _right; 
			}
			protected set
			{
                _right = value;
			}
		}
		
		public int Bottom
		{
			get
			{ 
				return _bottom; 
			}
			protected set
			{
                _bottom = value;
			}
		}
		
		public int StartPosition
		{
			get
			{
				return _startPos;
			}
		}
        
        public int NumberOfCharacters
        {
            get
            {
                return _numChars;
            }
        }
                
        /// <summary>
        /// The getter builds the rectangle from the stored edges; the setter turns width and height
        /// back into far edges, so X=10 and Width=5 store Left=10 and Right=15.
        /// </summary>
        public virtual System.Drawing.Rectangle Rectangle
        {
            get
            {
                return System.Drawing.Rectangle.FromLTRB(_left, _top, _right, _bottom);
            }
            set
            {
                _left = value.X;
                _top = value.Y;
                _right = value.X + value.Width;
                _bottom = value.Y + value.Height;
            }
        }

        public override string ToString()
        {
            return string.Format("Name {0} - L:{1} T:{2} R:{3} B:{4} Start:{5} NumChars:{6} ", Name, Left, Top, Right, Bottom, StartPosition, NumberOfCharacters);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RegionOfInterest);
        }

        public override int GetHashCode()
        {
            // Uses the same four edges that Equals compares through Rectangle, so regions that are
            // equal also hash alike.
            return new Tuple<int, int, int, int>(Left, Right, Top, Bottom).GetHashCode();
        }

        public bool Equals(RegionOfInterest other) 
        {
            if (other == null)
                return false;

            // Identical runtime types are required, so a subclass instance never equals a base
            // instance that has the same edges.
            return this.GetType().Equals(other.GetType()) && Rectangle == other.Rectangle;
        }

        public static bool operator== (RegionOfInterest x, RegionOfInterest y)
        {
            // The cast to object makes the null test skip this operator and avoid recursing into
            // it.
            if (((object)x) == null)
                return (object)y == null;
            else
                return x.Equals(y);
        }

        public static bool operator !=(RegionOfInterest x, RegionOfInterest y)
        {
            return !(x == y);
        }   
	}
}
