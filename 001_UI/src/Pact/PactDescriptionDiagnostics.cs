/*
 * Writes a Unity error log for a description failure at most once per pact ID and stage for the
 * life of the process, using a static set of "pactID:stage" keys. A blank ID or stage is recorded
 * as "<unknown>".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pact
{
    internal static class PactDescriptionDiagnostics
    {
        private static readonly HashSet<string> LOGGED_FAILURES = new HashSet<string>();

        public static void LogFailureOnce(
            string pactID,
            string stage,
            Exception exception)
        {
            LogFailureOnce(
                pactID,
                stage,
                exception?.ToString() ?? "Unknown exception.");
        }

        public static void LogFailureOnce(
            string pactID,
            string stage,
            string details)
        {
            string normalizedPactID = string.IsNullOrWhiteSpace(pactID)
                ? "<unknown>"
                : pactID;
            string normalizedStage = string.IsNullOrWhiteSpace(stage)
                ? "<unknown>"
                : stage;
            string key = normalizedPactID + ":" + normalizedStage;
            // The details are not part of the key, so a second, different failure for the same
            // pact and stage is not logged; for example, a null pactID with stage CatalogProvider
            // maps to "<unknown>:CatalogProvider".
            if (LOGGED_FAILURES.Add(key) == false)
            {
                return;
            }

            Debug.LogError(
                "[PactDescription] Failed to generate a display value. " +
                $"PactID={normalizedPactID}, Stage={normalizedStage}\n{details}");
        }
    }
}
