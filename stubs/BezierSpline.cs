// Stands in for the Bezier spline helper (namespace ovp) that HistoDrawing uses to draw a smooth
// curve through the histogram points. Written from that caller and from the mathematics of a
// natural cubic spline put in Bezier form.

using System;
using System.Windows;

namespace ovp
{
    public static class BezierSpline
    {
        /// <summary>
        /// For n + 1 knots gives the n first and n second control points of the cubic Bezier
        /// segments joining consecutive knots, so that the curve has continuous first and second
        /// derivatives at the inner knots and a zero second derivative at both ends.
        /// </summary>
        public static void GetCurveControlPoints(Point[] knots, out Point[] firstControlPoints, out Point[] secondControlPoints)
        {
            if (knots.Length == 0)
                throw new ArgumentException("At least one knot is needed", "knots");

            int n = knots.Length - 1;
            firstControlPoints = new Point[n];
            secondControlPoints = new Point[n];

            // A histogram of a single bin gives a single knot: there is no segment to draw.
            if (n == 0)
                return;

            // Two knots: the spline is the straight line between them.
            if (n == 1)
            {
                firstControlPoints[0] = new Point((2 * knots[0].X + knots[1].X) / 3, (2 * knots[0].Y + knots[1].Y) / 3);
                secondControlPoints[0] = new Point((knots[0].X + 2 * knots[1].X) / 3, (knots[0].Y + 2 * knots[1].Y) / 3);
                return;
            }

            // Right hand side of the system for the first control points P1:
            //   2 P1[0] + P1[1] = K[0] + 2 K[1]
            //   P1[i-1] + 4 P1[i] + P1[i+1] = 4 K[i] + 2 K[i+1]
            //   2 P1[n-2] + 7 P1[n-1] = 8 K[n-1] + K[n]
            double[] rhs = new double[n];

            for (int i = 1; i < n - 1; i++)
                rhs[i] = 4 * knots[i].X + 2 * knots[i + 1].X;
            rhs[0] = knots[0].X + 2 * knots[1].X;
            rhs[n - 1] = 8 * knots[n - 1].X + knots[n].X;
            double[] x = solve(rhs);

            for (int i = 1; i < n - 1; i++)
                rhs[i] = 4 * knots[i].Y + 2 * knots[i + 1].Y;
            rhs[0] = knots[0].Y + 2 * knots[1].Y;
            rhs[n - 1] = 8 * knots[n - 1].Y + knots[n].Y;
            double[] y = solve(rhs);

            for (int i = 0; i < n; i++)
            {
                firstControlPoints[i] = new Point(x[i], y[i]);
                // Equal slopes at K[i+1] give P2[i] = 2 K[i+1] - P1[i+1]; at the last knot the zero
                // second derivative gives P2[n-1] = (K[n] + P1[n-1]) / 2.
                if (i < n - 1)
                    secondControlPoints[i] = new Point(2 * knots[i + 1].X - x[i + 1], 2 * knots[i + 1].Y - y[i + 1]);
                else
                    secondControlPoints[i] = new Point((knots[n].X + x[n - 1]) / 2, (knots[n].Y + y[n - 1]) / 2);
            }
        }

        /// <summary>
        /// Solves the tridiagonal system above (sub diagonal 1 and 2 in the last row, diagonal 2,
        /// 4 and 7 in the last row, super diagonal 1) by forward elimination and back substitution.
        /// The system is diagonally dominant, so no pivoting is needed.
        /// </summary>
        private static double[] solve(double[] rhs)
        {
            int n = rhs.Length;
            double[] x = new double[n];
            double[] c = new double[n];     // eliminated super diagonal

            x[0] = rhs[0] / 2;
            c[0] = 1.0 / 2;
            for (int i = 1; i < n; i++)
            {
                double sub = (i < n - 1) ? 1 : 2;
                double diag = (i < n - 1) ? 4 : 7;
                double m = diag - sub * c[i - 1];
                c[i] = 1 / m;
                x[i] = (rhs[i] - sub * x[i - 1]) / m;
            }

            for (int i = n - 2; i >= 0; i--)
                x[i] -= c[i] * x[i + 1];

            return x;
        }
    }
}
