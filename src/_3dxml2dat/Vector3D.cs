using System;

namespace _3dxml2dat
{
    class Vector3D : IEquatable<Vector3D>
    {
        private double _X;
        private double _Y;
        private double _Z;
        public double X
        {
            get { return this._X; }
            set { this._X = value; }
        }

        public double Y
        {
            get { return this._Y; }
            set { this._Y = value; }
        }

        public double Z
        {
            get { return this._Z; }
            set { this._Z = value; }
        }

        public override string ToString()
        {
            // The comma is replaced because the current culture may use ',' as the decimal
            // separator. The trailing space separates this point from the next one on the line.
            return String.Format("{0:0.000000} {1:0.000000} {2:0.000000} ", this.X, this.Y, this.Z).Replace(',', '.');
        }

        public static Vector3D operator +(Vector3D v1, Vector3D v2)
        {
            return new Vector3D { X = v1.X + v2.X, Y = v1.Y + v2.Y, Z = v1.Z + v2.Z };
        }

        public Vector3D Clone()
        {
            return new Vector3D { X = this.X, Y = this.Y, Z = this.Z };
        }

        /// <summary>
        /// A null Vector3D on either side equals only another null.
        /// </summary>
        public static bool operator ==(Vector3D v1, Vector3D v2) {
            if (ReferenceEquals(v1, null) || ReferenceEquals(v2, null)) return ReferenceEquals(v1, v2);
            return v1.Equals(v2);
        }

        public static bool operator !=(Vector3D v1, Vector3D v2) {
            return !(v1 == v2);
        }

        public bool Equals(Vector3D other)
        {
            return X == other.X && Y == other.Y && Z == other.Z;
        }
    }
}
