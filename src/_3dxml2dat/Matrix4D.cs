using System;

namespace _3dxml2dat
{
    class Matrix4D {
        private double _scale;
        public double[,] matrix = new double[,]
                                      {
                                          {1, 0, 0, 0},
                                          {0, 1, 0, 0},
                                          {0, 0, 1, 0},
                                          {0, 0, 0, 1}
                                      };
        public Matrix4D(double scale)
        {
            this.S = scale;
        }
        public double S
        {
            get { return this._scale; }
            set { this._scale = value; }
        }

        public double X //@12
        {
            get { return matrix[0, 3]; }
            set { matrix[0, 3] = value; }
        }

        public double Y //@13
        {
            get { return matrix[1, 3]; }
            set { matrix[1, 3] = value; }
        }

        public double Z //@14
        {
            get { return matrix[2, 3]; }
            set { matrix[2, 3] = value; }
        }

        public double A
        {
            get { return matrix[0, 0]; }
            set { matrix[0, 0] = value; }
        }

        public double B
        {
            get { return matrix[0, 1]; }
            set { matrix[0, 1] = value; }
        }

        public double C
        {
            get { return matrix[0, 2]; }
            set { matrix[0, 2] = value; }
        }

        public double D
        {
            get { return matrix[1, 0]; }
            set { matrix[1, 0] = value; }
        }

        public double E
        {
            get { return matrix[1, 1]; }
            set { matrix[1, 1] = value; }
        }

        public double F
        {
            get { return matrix[1, 2]; }
            set { matrix[1, 2] = value; }
        }

        public double G
        {
            get { return matrix[2, 0]; }
            set { matrix[2, 0] = value; }
        }

        public double H
        {
            get { return matrix[2, 1]; }
            set { matrix[2, 1] = value; }
        }

        public double I
        {
            get { return matrix[2, 2]; }
            set { matrix[2, 2] = value; }
        }

        public override string ToString()
        {
            // Only the translation is multiplied by S, while the rotation entries are printed
            // unscaled.
            return String.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11}", X * S, Y * S, Z * S, A, B, C, D, E, F, G, H, I).Replace(',', '.');
        }

        public string PositionToString()
        {
            return String.Format("{0} {1} {2}", X * S, Y * S, Z * S).Replace(',', '.');
        }

        public void Mul(Matrix4D n)
        {
            double[,] newM = new double[4, 4];
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // newM[x, y] sums matrix[i, y] times n.matrix[x, i], which gives the
                        // product n × this stored into this matrix. The order matters because
                        // matrix products are not commutative.
                        newM[x, y] += matrix[i, y] * n.matrix[x, i];
                    }
                }
            }
            matrix = newM;
        }


    }
}
