/*
 * Immutable records describe party invite links and image attachments; an attachment may carry a
 * group entry giving its index within a counted image set.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace Lanvodex.Social;

public sealed record PartyInviteLink(string Code, string Url, DateTimeOffset ExpiresAt);
public sealed record PartyAttachment(string Mime, int Width, int Height, int Bytes, PartyCaptureType CaptureType, PartyImageGroup? Group = null)
{
    /// <summary>
    /// Exact, case-sensitive comparison, so only the literal "image/gif" counts as animated.
    /// </summary>
    public bool IsAnimated => Mime == "image/gif";
}
public sealed record PartyImageGroup(Guid Id, int Index, int Count);
