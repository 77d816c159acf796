// Plain stand-in for the game's fixed-point math (its BoplFixedMath.Fix and Vec2): a number and a
// 2D vector with the operators the plugin and the game stand-in use, kept in a double.
using System;

namespace BoplFixedMath
{
    public struct Fix
    {
        private readonly double value;

        private Fix(double value) { this.value = value; }

        public static readonly Fix Zero = new Fix(0);
        public static readonly Fix One = new Fix(1);

        public static explicit operator Fix(float value) => new Fix(value);
        public static explicit operator Fix(double value) => new Fix(value);
        public static explicit operator Fix(long value) => new Fix(value);
        public static explicit operator float(Fix value) => (float)value.value;
        public static explicit operator double(Fix value) => value.value;

        public static Fix operator +(Fix a, Fix b) => new Fix(a.value + b.value);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.value - b.value);
        public static Fix operator -(Fix a) => new Fix(-a.value);
        public static Fix operator *(Fix a, Fix b) => new Fix(a.value * b.value);
        public static Fix operator /(Fix a, Fix b) => new Fix(a.value / b.value);
        public static bool operator ==(Fix a, Fix b) => a.value == b.value;
        public static bool operator !=(Fix a, Fix b) => a.value != b.value;
        public static bool operator <(Fix a, Fix b) => a.value < b.value;
        public static bool operator >(Fix a, Fix b) => a.value > b.value;
        public static bool operator <=(Fix a, Fix b) => a.value <= b.value;
        public static bool operator >=(Fix a, Fix b) => a.value >= b.value;

        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Sqrt(Fix a) => new Fix(Math.Sqrt(a.value));

        public override bool Equals(object other) => other is Fix fix && this == fix;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString("0.###");
    }
}

public struct Vec2
{
    public BoplFixedMath.Fix x, y;

    public Vec2(BoplFixedMath.Fix x, BoplFixedMath.Fix y)
    {
        this.x = x;
        this.y = y;
    }

    public static readonly Vec2 zero = new Vec2(BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.Zero);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
    public static Vec2 operator *(Vec2 a, BoplFixedMath.Fix d) => new Vec2(a.x * d, a.y * d);
    public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

    public static BoplFixedMath.Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
    public BoplFixedMath.Fix Magnitude => BoplFixedMath.Fix.Sqrt(Dot(this, this));

    // Turns a toward b by the fraction t of the angle between them, blending their lengths.
    public static Vec2 Slerp(Vec2 a, Vec2 b, BoplFixedMath.Fix t)
    {
        double from = Math.Atan2((double)a.y, (double)a.x), to = Math.Atan2((double)b.y, (double)b.x);
        double turn = Math.IEEERemainder(to - from, 2 * Math.PI) * (double)t + from;
        double length = (double)a.Magnitude + ((double)b.Magnitude - (double)a.Magnitude) * (double)t;
        return new Vec2((BoplFixedMath.Fix)(Math.Cos(turn) * length), (BoplFixedMath.Fix)(Math.Sin(turn) * length));
    }

    public override bool Equals(object other) => other is Vec2 vec && this == vec;
    public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() * 31;
    public override string ToString() => $"({x}, {y})";
}
