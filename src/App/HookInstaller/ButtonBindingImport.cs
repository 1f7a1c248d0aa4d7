/*
 * Holds one device's four direction bindings as an immutable value: a device Guid plus four
 * strings. Equality, hashing, printing and deconstruction all use the same five fields in the same
 * order, so instances with matching values act as equal keys.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.HookInstaller;

public readonly struct ButtonBindingImport : IEquatable<ButtonBindingImport>
{
    private readonly Guid deviceGuid;

    private readonly string up;

    private readonly string down;

    private readonly string left;

    private readonly string right;

    public ButtonBindingImport(Guid deviceGuid, string up, string down, string left, string right)
    {
        this.deviceGuid = deviceGuid;
        this.up = up;
        this.down = down;
        this.left = left;
        this.right = right;
    }

    public Guid DeviceGuid
    {
        get { return deviceGuid; }
        // The init accessors let an object initializer or with-expression set one field on a copy,
        // leaving the original unchanged.
        init { deviceGuid = value; }
    }

    public string Up
    {
        get { return up; }
        init { up = value; }
    }

    public string Down
    {
        get { return down; }
        init { down = value; }
    }

    public string Left
    {
        get { return left; }
        init { left = value; }
    }

    public string Right
    {
        get { return right; }
        init { right = value; }
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("TdcButtonBindingImport");
        builder.Append(" { ");
        // PrintMembers always returns true, so the text always ends with a space before the
        // closing brace, as in "{ DeviceGuid = ..., Up = a, Down = b, Left = c, Right = d }"; a
        // null string prints as nothing.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("DeviceGuid = ");
        builder.Append(DeviceGuid.ToString());
        builder.Append(", Up = ");
        builder.Append((object)Up);
        builder.Append(", Down = ");
        builder.Append((object)Down);
        builder.Append(", Left = ");
        builder.Append((object)Left);
        builder.Append(", Right = ");
        builder.Append((object)Right);
        return true;
    }

    public static bool operator !=(ButtonBindingImport left, ButtonBindingImport right)
    {
        return !(left == right);
    }

    public static bool operator ==(ButtonBindingImport left, ButtonBindingImport right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Each field's hash is folded into a running value by multiplying by a constant and adding
        // the next, in field order, so swapping Up and Down changes the result; a null string adds
        // 0.
        return (((EqualityComparer<Guid>.Default.GetHashCode(deviceGuid) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(up)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(down)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(left)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(right);
    }

    public override bool Equals(object obj)
    {
        // A null or another type gives false; a boxed instance is unboxed and compared field by
        // field.
        return obj is ButtonBindingImport && Equals((ButtonBindingImport)obj);
    }

    public bool Equals(ButtonBindingImport other)
    {
        // Strings compare ordinally and case-sensitively, and two nulls count as equal.
        return EqualityComparer<Guid>.Default.Equals(deviceGuid, other.deviceGuid) && EqualityComparer<string>.Default.Equals(up, other.up) && EqualityComparer<string>.Default.Equals(down, other.down) && EqualityComparer<string>.Default.Equals(left, other.left) && EqualityComparer<string>.Default.Equals(right, other.right);
    }

    /// <summary>
    /// Out parameters follow the constructor's order, so deconstructed values can be passed
    /// straight back to it.
    /// </summary>
    public void Deconstruct(out Guid deviceGuid, out string up, out string down, out string left, out string right)
    {
        deviceGuid = DeviceGuid;
        up = Up;
        down = Down;
        left = Left;
        right = Right;
    }
}
