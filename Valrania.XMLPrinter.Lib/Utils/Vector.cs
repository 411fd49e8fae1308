using System;
using System.Drawing;

namespace Valrania.XMLPrinter.Lib.Utils {
	/// <summary>
	/// A 2D vector. It is a class, so PathLine can widen a bounds vector in place.
	/// </summary>
	public class Vector {
		private double x, y;

		public Vector(double x, double y) {
			this.x = x;
			this.y = y;
		}

		public Vector(PointF p) : this(p.X, p.Y) { }

		public static Vector Zero {
			get { return(new Vector(0, 0)); }
		}

		public double X {
			get { return(x); }
			set { x = value; }
		}

		public double Y {
			get { return(y); }
			set { y = value; }
		}

		public double Length {
			get { return(Math.Sqrt(x * x + y * y)); }
		}

		/// <summary>
		/// The unsigned angle in radians (0..PI) between this vector and v.
		/// </summary>
		public double Angle(Vector v) {
			return(Math.Abs(Math.Atan2(x * v.y - y * v.x, x * v.x + y * v.y)));
		}

		public static Vector operator +(Vector a, Vector b) {
			return(new Vector(a.x + b.x, a.y + b.y));
		}

		public static Vector operator -(Vector a, Vector b) {
			return(new Vector(a.x - b.x, a.y - b.y));
		}

		/// <summary>
		/// Holds only when both coordinates compare so.
		/// </summary>
		public static bool operator <(Vector a, Vector b) {
			return(a.x < b.x && a.y < b.y);
		}

		public static bool operator >(Vector a, Vector b) {
			return(a.x > b.x && a.y > b.y);
		}
	}
}
