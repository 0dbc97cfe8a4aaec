// A small working replacement for the Small Basic library, which no registry serves: only the members that
// src/_SmallBasicProgram.cs calls, written from those calls.
using System;
using System.Globalization;

namespace Microsoft.SmallBasic.Library
{
    /// <summary>A Small Basic value: text that reads as a number when it is one.</summary>
    public struct Primitive
    {
        readonly string text;

        Primitive(string text) { this.text = text; }

        string Text => text ?? "";

        bool TryNumber(out double number) => double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

        double Number => TryNumber(out double n) ? n : 0;

        public static implicit operator Primitive(string text) => new Primitive(text);
        public static implicit operator Primitive(int number) => new Primitive(number.ToString(CultureInfo.InvariantCulture));
        public static implicit operator Primitive(double number) => new Primitive(number.ToString(CultureInfo.InvariantCulture));

        /// <summary>Adds two numbers; joins the texts when either is not a number.</summary>
        public static Primitive operator +(Primitive a, Primitive b) =>
            a.TryNumber(out double x) && b.TryNumber(out double y) ? new Primitive((x + y).ToString(CultureInfo.InvariantCulture)) : new Primitive(a.Text + b.Text);

        public static Primitive operator -(Primitive a, Primitive b) => a.Number - b.Number;
        public static bool operator <(Primitive a, Primitive b) => a.Number < b.Number;
        public static bool operator >(Primitive a, Primitive b) => a.Number > b.Number;
        public static bool operator <=(Primitive a, Primitive b) => a.Number <= b.Number;
        public static bool operator >=(Primitive a, Primitive b) => a.Number >= b.Number;

        /// <summary>Numbers compare by value, texts without regard to case.</summary>
        public static bool operator ==(Primitive a, Primitive b) =>
            a.TryNumber(out double x) && b.TryNumber(out double y) ? x == y : string.Equals(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);

        public static bool operator !=(Primitive a, Primitive b) => !(a == b);

        public static bool ConvertToBoolean(Primitive value) => value == "True";

        internal int ToInt() => (int)Math.Round(Number);

        public override bool Equals(object other) => other is Primitive p && this == p;
        public override int GetHashCode() => Text.ToLowerInvariant().GetHashCode();
        public override string ToString() => Text;
    }
}
