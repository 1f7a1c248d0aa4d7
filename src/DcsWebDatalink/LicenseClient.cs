/*
 * Defines the fixed value sets a license client uses for the product edition, the requested
 * action, and the outcome of a license check.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DcsWebDatalink;

public enum LicenseEdition
{
    Pro,
    Lite
}

public enum LicenseAction
{
    Activate,
    Register
}

public enum LicenseStatus
{
    Valid,
    NoKey,
    InvalidKey,
    Revoked,
    DeviceMismatch,
    ServiceDisabled,
    ServiceMisconfigured,
    Offline
}
