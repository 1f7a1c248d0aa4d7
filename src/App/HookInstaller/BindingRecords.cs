using System;

namespace App.HookInstaller;

/// <summary>Reformers of a DCS binding: Ctrl 1, Shift 2, Alt 4, and the first zero-based JOY_BTN modifier.</summary>
public readonly record struct BindingModifiers(int Flags, int? Modifier)
{
    public static BindingModifiers None => default;
}

/// <summary>The four DCS keyboard key names of the TDC switch, as the diff file writes them.</summary>
public readonly record struct KeyboardBinding(string Up, string Down, string Left, string Right);

/// <summary>The device button bound to the helmet visor/NVG toggle.</summary>
public readonly record struct HelmetVisorBinding(Guid DeviceGuid, int Button, BindingModifiers Modifiers);

/// <summary>The device button bound to the boat switch (undesignate).</summary>
public readonly record struct BoatSwitchBinding(Guid DeviceGuid, int Button, BindingModifiers Modifiers);
