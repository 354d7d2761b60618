using System;
using Fakturki.Models;

namespace PrinoNex.Services;

/// <summary>
/// Decides whether a failed online send may be issued as offline24 instead. Only a failure to
/// reach KSeF before any session existed qualifies: data and authentication errors would fail
/// offline too, and a started session may already hold the invoice.
/// </summary>
public static class KsefOfflineFallbackPolicy
{
    private static readonly string[] ConnectionFailurePhrases =
    {
        "brak połączenia",
        "nie udało się połączyć",
        "połączenie z internetem"
    };

    public static bool CanUseOffline24(string onlineFailure, KsefSubmission? previous)
    {
        if (string.IsNullOrWhiteSpace(onlineFailure) || !string.IsNullOrWhiteSpace(previous?.SessionReference))
        {
            return false;
        }

        foreach (var phrase in ConnectionFailurePhrases)
        {
            if (onlineFailure.Contains(phrase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
