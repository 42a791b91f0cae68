using System;
using Miravex.PcCare.Core;
using Miravex.PcCare.Security.Execution;

namespace Miravex.PcCare.Security.Defender;

/// <summary>One threat detection as Defender reports it.</summary>
public sealed record DefenderDetection(
    string DetectionId,
    long ThreatId,
    string ThreatName,
    int ThreatStatusId,
    bool? ThreatIsActive,
    int DetectionSourceTypeId,
    DateTimeOffset? InitialDetectionTime,
    DateTimeOffset? LastStatusChangeTime,
    int ResourceCount);
