/*
 * Represents a complex number as mutable public real and imaginary parts, with static arithmetic,
 * comparison and elementary functions on it. Every operator and function builds a new instance
 * rather than changing its arguments. ComplexFFT uses it for its butterflies, and constants such
 * as PI_2_I feed its twiddle factors. Pow and Tan are built from Exp, Log, Sin and Cos, so their
 * branch and zero rules follow from those.
 */
using System;

namespace SpectralAnalysis
{
    public class Complex
    {
        /// <summary>
        /// The constants are shared public instances whose fields are public and writable, and
        /// division by zero hands back ZERO itself, so writing to a constant or a returned value
        /// changes it for every other user.
        /// </summary>
        public static Complex ZERO = new Complex(0, 0);
        public static Complex I = new Complex(0, 1);
        public static Complex ONE = new Complex(1, 0);
        public static Complex MINUS_ONE = new Complex(-1, 0);
        public static Complex MINUS_I = new Complex(0, -1);
        public static Complex PI = new Complex(Math.PI, 0);
        public static Complex PI_I = new Complex(0, Math.PI);
        public static Complex PI_2 = new Complex(Math.PI * 2, 0);
        public static Complex PI_2_I = new Complex(0, Math.PI * 2);
        public static Complex PI_DIV_2 = new Complex(Math.PI / 2, 0);
        public static Complex MINUS_PI_DIV_2 = new Complex(-Math.PI / 2, 0);
        public static Complex PI_DIV_2_I = new Complex(0, Math.PI / 2);
        public static Complex MINUS_PI_DIV_2_I = new Complex(0, -Math.PI / 2);

        public double real;
        public double imag;

        // Public constructors
        public Complex()
        {
            real = 0;
            imag = 0;
        }
        public Complex(double r)
        {
            real = r;
            imag = 0;
        }
        public Complex(double r, double i)
        {
            real = r;
            imag = i;
        }
        public Complex(Complex c)
        {
            real = c.real;
            imag = c.imag;
        }

        // Basic operations
        public static double Mod(Complex c)
        {
            return (c.real == 0 && c.imag == 0) ? 0d : Math.Sqrt(c.real * c.real + c.imag * c.imag);
        }
        public static double Arg(Complex c)
        {
            // Atan2 picks the quadrant from the signs of both parts, so -1+0i gives π while 1+0i
            // gives 0.
            return Math.Atan2(c.imag, c.real);
        }
        public static Complex Conj(Complex c)
        {
            return new Complex(c.real, -c.imag);
        }
        public static Complex Neg(Complex c)
        {
            return new Complex(-c.real, -c.imag);
        }
        public static Complex operator +(Complex c1, Complex c2)
        {
            return new Complex(c1.real + c2.real, c1.imag + c2.imag);
        }
        public static Complex operator +(Complex c, double d)
        {
            return new Complex(c.real + d, c.imag);
        }
        public static Complex operator +(double d, Complex c)
        {
            return new Complex(c.real + d, c.imag);
        }
        public static Complex operator -(Complex c1, Complex c2)
        {
            return new Complex(c1.real - c2.real, c1.imag - c2.imag);
        }
        public static Complex operator -(Complex c, double d)
        {
            return new Complex(c.real - d, c.imag);
        }
        public static Complex operator -(double d, Complex c)
        {
            return new Complex(d - c.real, -c.imag);
        }
        public static Complex operator *(Complex c1, Complex c2)
        {
            return new Complex(
                c1.real * c2.real - c1.imag * c2.imag,
                c1.imag * c2.real + c1.real * c2.imag);
        }
        public static Complex operator *(Complex c, double d)
        {
            return new Complex(c.real * d, c.imag * d);
        }
        public static Complex operator *(double d, Complex c)
        {
            return new Complex(c.real * d, c.imag * d);
        }
        public static Complex operator /(Complex c1, Complex c2)
        {
            // The divisor is |c2|², and a zero divisor yields ZERO instead of infinities; e.g.
            // (1+2i)/(3+4i): div is 25, real is (3+8)/25 = 0.44, imag is (6-4)/25 = 0.08.
            double div = (Math.Pow(Complex.Mod(c2), 2));
            if (div == 0) return ZERO;
            return new Complex(
                (c1.real * c2.real + c1.imag * c2.imag) / div,
                (c1.imag * c2.real - c1.real * c2.imag) / div);
        }
        public static Complex operator /(Complex c, double d)
        {
            // Multiplying by d and dividing by d² amounts to dividing by d; e.g. (2+4i)/2 gives
            // div 4 and the result 1+2i. A zero d returns ZERO.
            double div = d * d;
            if (div == 0) return ZERO;
            return new Complex(c.real * d / div, c.imag * d / div);
        }
        public static bool operator ==(Complex c1, Complex c2)
        {
            // Both parts are compared exactly as floating-point values, so results that differ
            // only by rounding are unequal.
            return c1.real == c2.real && c1.imag == c2.imag;
        }
        public static bool operator !=(Complex c1, Complex c2)
        {
            return c1.real != c2.real || c1.imag != c2.imag;
        }
        public static bool operator ==(Complex c, double d)
        {
            // A complex equals a double only when its imaginary part is exactly zero.
            return c.real == d && c.imag == 0;
        }
        public static bool operator !=(Complex c, double d)
        {
            return !(c == d);
        }

        // Advanced operations
        public static Complex Exp(Complex c)
        {
            // Euler's formula: e^(a+bi) = e^a(cos b + i sin b).
            return new Complex(
                Math.Exp(c.real) * Math.Cos(c.imag),
                Math.Exp(c.real) * Math.Sin(c.imag));
        }
        public static Complex Log(Complex c)
        {
            // Principal logarithm ln|c| + i·arg c; for 0+0i the real part is negative infinity
            // from Math.Log(0).
            return new Complex(Math.Log(Complex.Mod(c)), Complex.Arg(c));
        }
        public static Complex Sqrt(Complex c)
        {
            // Takes the root of the modulus and halves the angle, giving the principal root with a
            // non-negative real part; e.g. Sqrt(-4): r = 2, t = π/2, result about 0+2i.
            double r = Math.Sqrt(Complex.Mod(c));
            double t = Math.Atan2(c.imag, c.real) / 2.0;
            return new Complex(r * Math.Cos(t), r * Math.Sin(t));
        }
        public static Complex Pow(Complex c, Complex p)
        {
            // Computed as exp(p·log c), so the result follows Log's principal branch.
            return Complex.Exp(Complex.Log(c) * p);
        }
        public static Complex Pow(Complex c, double p)
        {
            return Complex.Exp(Complex.Log(c) * p);
        }
        public static Complex Sin(Complex c)
        {
            // sin(a+bi) = sin a cosh b + i cos a sinh b.
            return new Complex(
                Math.Cosh(c.imag) * Math.Sin(c.real),
                Math.Sinh(c.imag) * Math.Cos(c.real));
        }
        public static Complex Cos(Complex c)
        {
            // cos(a+bi) = cos a cosh b - i sin a sinh b.
            return new Complex(
                Math.Cosh(c.imag) * Math.Cos(c.real),
                -Math.Sinh(c.imag) * Math.Sin(c.real));
        }
        public static Complex Tan(Complex c)
        {
            // Where Cos is exactly zero, the division operator returns ZERO.
            return Complex.Sin(c) / Complex.Cos(c);
        }

        public override string ToString()
        {
            // The sign is written separately from the absolute imaginary part, so 3-4i prints as
            // "3 - 4i" rather than "3 + -4i".
            return string.Format("{0} {1} {2}i", real, Math.Sign(imag) < 0 ? "-" : "+", Math.Abs(imag));
        }

        // Suppress compiler warnings
        public override bool Equals(object obj) { return base.Equals(obj); }
        /// <summary>
        /// Equals and GetHashCode keep object reference identity, so two separate instances with
        /// equal parts are == but not Equals.
        /// </summary>
        public override int GetHashCode() { return base.GetHashCode(); }
    };
}
