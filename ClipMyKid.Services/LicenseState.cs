/*
 * Holds a license's key, instance and account details, UTC activation and last-validation times,
 * and whether it is active.
 */
using System;

namespace ClipMyKid.Services;

public sealed class LicenseState
{
    public string? Key { get; set; }
    public string? InstanceId { get; set; }
    public string? Email { get; set; }
    public string? Plan { get; set; }
    public DateTime? ActivatedUtc { get; set; }
    public DateTime? LastValidatedUtc { get; set; }
    public bool Active { get; set; }
}
