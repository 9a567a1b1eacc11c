namespace QuickWake.Core;

/// <summary>
/// Brent's method for a root bracketed by two points.
/// </summary>
public static class Roots
{
    /// <summary>
    /// Finds a root of <paramref name="f"/> between <paramref name="a"/> and
    /// <paramref name="b"/>, where <paramref name="fa"/> and <paramref name="fb"/>
    /// are the function values already known at those points.
    /// </summary>
    public static double Brent(
        Func<double, double> f,
        double a, double b, double fa, double fb,
        double tol,
        int maxIter = 100)
    {
        if (fa == 0.0) return a;
        if (fb == 0.0) return b;
        if (Math.Sign(fa) == Math.Sign(fb))
            // A bracket that does not hold is the caller's bug; surface it rather
            // than return the wrong extremum.
            throw new ArgumentException("Brent: the root is not bracketed.");

        // d always holds f(c); e and g are the latest and previous step lengths.
        double c = a, d = fa, e = b - a, g = e;

        for (int iter = 0; iter < maxIter; iter++)
        {
            // If f(b) and f(c) share a sign the root has left b..c, so c restarts at the previous
            // point.
            if (Math.Sign(fb) == Math.Sign(d))
            {
                c = a; d = fa; e = g = b - a;
            }

            // Swap so b carries the smaller residual and stays the returned estimate.
            if (Math.Abs(d) < Math.Abs(fb))
            {
                a = b; b = c; c = a;
                fa = fb; fb = d; d = fa;
            }

            double tol1 = 2e-15 * Math.Abs(b) + 0.5 * tol;
            double cm = 0.5 * (c - b);

            if (Math.Abs(cm) <= tol1 || fb == 0.0) return b;

            if (Math.Abs(g) >= tol1 && Math.Abs(fa) > Math.Abs(fb))
            {
                double s = fb / fa;
                double p, q;

                if (a == c)
                {
                    p = 2.0 * cm * s;
                    q = 1.0 - s;
                }
                else
                {
                    double t1 = fa / d, t2 = fb / d;
                    p = s * (2.0 * cm * t1 * (t1 - t2) - (b - a) * (t2 - 1.0));
                    q = (t1 - 1.0) * (t2 - 1.0) * (s - 1.0);
                }

                if (p > 0.0) q = -q; else p = -p;

                // Interpolate only if the step stays well inside the bracket and shrinks faster
                // than the step before last; otherwise bisect.
                bool useInterp = 2.0 * p < Math.Min(3.0 * cm * q - Math.Abs(tol1 * q), Math.Abs(g * q));
                if (useInterp)
                {
                    g = e;
                    e = p / q;
                }
                else
                {
                    e = cm;
                    g = e;
                }
            }
            else
            {
                e = cm;
                g = e;
            }

            a = b;
            fa = fb;

            // Moves at least tol1 so b never stalls on a tiny step.
            b += Math.Abs(e) > tol1 ? e : Math.Sign(cm) * tol1;
            fb = f(b);
        }

        // Running out of iterations returns the current estimate without any error.
        return b;
    }
}
