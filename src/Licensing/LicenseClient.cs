/*
 * Wraps three license service calls (activate, deactivate, validate). Each public method builds
 * form fields keyed by StringTable entries and passes them to SendRequest, which posts them and
 * maps the JSON reply to a LicenseResult. Network failures, timeouts, 5xx or 429 replies, and
 * bodies that are not a JSON object all become FailedResult. A reply with any of three true flags
 * becomes ObjectCase carrying a LicenseInfo. Any other reply becomes ValueCase carrying a
 * LicenseError, whose tier is chosen by keywords in the error text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using Microsoft.Win32;
using App.Strings;

namespace Licensing
{
    internal static partial class LicenseClient
    {
        public const string PurchaseUrl = "https://shop.example/buy";
        public const string SupportEmail = "info@shop.example";
        private const string LicenseApiUrl = "https://api.lemonsqueezy.com/v1/licenses/";
        public static readonly HashSet<int> KnownProductIds = new() { 1345654, 1477501, 1477508 };
        /// <summary>
        /// One client serves every request. When the 10-second timeout expires, SendAsync throws,
        /// and the catch in SendRequest turns that into FailedResult.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        public static Task<LicenseResult> Activate(string licenseKey, string instanceName)
        {
            return SendRequest(StringTable.StringEntry0(), new Dictionary<string, string>
            {
                [StringTable.StringEntry1()] = licenseKey,
                [StringTable.StringEntry2()] = instanceName
            });
        }

        public static Task<LicenseResult> Deactivate(string licenseKey, string instanceId)
        {
            var parameters = new Dictionary<string, string>
            {
                [StringTable.StringEntry1()] = licenseKey
            };
            // The instance field is sent only when an id is given, so a call with a null or empty
            // id sends the key alone.
            if (!string.IsNullOrEmpty(instanceId))
            {
                parameters[StringTable.StringEntry3()] = instanceId;
            }
            return SendRequest(StringTable.StringEntry4(), parameters);
        }

        public static Task<LicenseResult> Validate(string licenseKey, string instanceId)
        {
            // Unlike Deactivate, this always sends the instance field, even when instanceId is
            // null or empty.
            return SendRequest(StringTable.StringEntry5(), new Dictionary<string, string>
            {
                [StringTable.StringEntry1()] = licenseKey,
                [StringTable.StringEntry3()] = instanceId
            });
        }

        /// <summary>
        /// Returns FailedResult for transient or unreadable outcomes and ValueCase for a readable
        /// rejection, so callers can tell "try again" apart from "refused".
        /// </summary>
        private static async Task<LicenseResult> SendRequest(
            string endpoint,
            Dictionary<string, string> formData)
        {
            try
            {
                // The endpoint is appended to a base string, so it must be a relative path piece
                // such as the StringEntry0 passed in by Activate.
                using var request = new HttpRequestMessage(HttpMethod.Post, StringTable.StringEntry115() + endpoint);
                request.Content = new FormUrlEncodedContent(formData);
                request.Headers.Accept.ParseAdd(StringTable.StringEntry116());

                using var response = await SharedHttpClient.SendAsync(request).ConfigureAwait(false);
                // Server errors and rate limiting are reported before the body is read. Other 4xx
                // codes fall through, so a 404 carrying a JSON error body becomes a ValueCase
                // rather than a FailedResult.
                if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    return new LicenseResult.FailedResult();
                }

                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Parse throws on malformed JSON, and the outer catch turns that into
                // FailedResult.
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new LicenseResult.FailedResult();
                }
                // Any one of the three flags marks success. Each flag must be the JSON literal
                // true, so a string "true" or the number 1 does not count.
                if (ReadBoolean(root, StringTable.StringEntry117()) || ReadBoolean(root, StringTable.StringEntry118()) || ReadBoolean(root, StringTable.StringEntry119()))
                {
                    return new LicenseResult.ObjectCase(ParseLicenseInfo(root));
                }

                // Uses the server's error string when one is present. Otherwise it builds a
                // message around the status code; for example, a 422 reply with no error field
                // puts 422 between the two StringTable pieces.
                var message = root.TryGetProperty(StringTable.StringEntry120(), out var errorProperty) && errorProperty.ValueKind == JsonValueKind.String
                    ? errorProperty.GetString() ?? StringTable.StringEntry25()
                    : $"{StringTable.StringEntry121()}{(int)response.StatusCode}{StringTable.StringEntry122()}";
                return new LicenseResult.ValueCase(new LicenseError(ParsePlanTier(message), message));
            }
            catch
            {
                return new LicenseResult.FailedResult();
            }
        }

        /// <summary>
        /// A missing property, false, null or any non-boolean value all read as false.
        /// </summary>
        private static bool ReadBoolean(JsonElement root, string propertyName)
        {
            return root.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Missing or non-object sections come back as a default JsonElement. Every reader below
        /// checks for an Object kind first, so a partial reply still yields a LicenseInfo with
        /// null, zero or false fields instead of throwing.
        /// </summary>
        private static LicenseInfo ParseLicenseInfo(JsonElement root)
        {
            var licenseKey = ReadObject(root, StringTable.StringEntry1());
            var meta = ReadObject(root, StringTable.StringEntry6());
            var instance = ReadObject(root, StringTable.StringEntry7());
            return new LicenseInfo
            {
                ProductName = ReadString(meta, StringTable.StringEntry8()),
                ActivationLimit = ReadInt(licenseKey, StringTable.StringEntry9()),
                ActivationUsage = ReadInt(licenseKey, StringTable.StringEntry10()),
                Status = ReadString(licenseKey, StringTable.StringEntry11()) ?? StringTable.StringEntry12(),
                Quantity = ReadNullableInt(instance, StringTable.StringEntry13()),
                InstanceName = ReadString(instance, StringTable.StringEntry14()),
                CreatedAt = ReadString(instance, StringTable.StringEntry15()),
                ExpiresAt = ReadString(instance, StringTable.StringEntry16()),
                Disabled = ReadFlagObject(licenseKey, StringTable.StringEntry17())
            };
        }

        /// <summary>
        /// Only ever called with the root, which SendRequest has already checked is an object.
        /// TryGetProperty therefore never runs on an undefined element here.
        /// </summary>
        private static JsonElement ReadObject(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.Object)
            {
                return default;
            }
            return property;
        }

        private static string? ReadString(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return property.GetString();
        }

        /// <summary>
        /// Collapses every failure case to 0, so a missing limit and a real limit of 0 look the
        /// same.
        /// </summary>
        private static int ReadInt(JsonElement element, string propertyName)
        {
            return ReadNullableInt(element, propertyName).GetValueOrDefault();
        }

        private static int? ReadNullableInt(JsonElement element, string propertyName)
        {
            // TryGetInt32 rejects fractions and out-of-range values. For example, 2.5 and
            // 3000000000 both give null.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.Number || !property.TryGetInt32(out var value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Same test as ReadBoolean, but it also accepts the default element produced by ReadObject
        /// and returns false for it.
        /// </summary>
        private static bool ReadFlagObject(JsonElement element, string propertyName)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.True;
        }

        private static PlanTier ParsePlanTier(string message)
        {
            // Contains is case-sensitive, so only lowercase keywords can match the lowered text.
            var lowered = message.ToLowerInvariant();
            // Groups are tried in order Standard, Personal, Professional, and the first match
            // wins. A message containing keywords from two groups gets the earlier tier.
            if (lowered.Contains(StringTable.StringEntry18()) || lowered.Contains(StringTable.StringEntry19()))
            {
                return PlanTier.Standard;
            }
            if (lowered.Contains(StringTable.StringEntry20()) || lowered.Contains(StringTable.StringEntry21()))
            {
                return PlanTier.Personal;
            }
            if (lowered.Contains(StringTable.StringEntry22()) || lowered.Contains(StringTable.StringEntry23()) || lowered.Contains(StringTable.StringEntry24()))
            {
                return PlanTier.Professional;
            }
            return PlanTier.Unknown;
        }

        public abstract partial record LicenseResult
        {
            /// <summary>
            /// Carries no data; callers only learn that the call could not be completed or read.
            /// </summary>
            public sealed record FailedResult : LicenseResult;
        }

        public sealed record LicenseInfo
        {
            public string? ProductName { get; init; }
            public int ActivationLimit { get; init; }
            public int ActivationUsage { get; init; }
            public string Status { get; init; } = StringTable.StringEntry12();
            public int? Quantity { get; init; }
            public string? InstanceName { get; init; }
            /// <summary>
            /// Timestamps stay as raw server strings; nothing here parses them.
            /// </summary>
            public string? CreatedAt { get; init; }
            public string? ExpiresAt { get; init; }
            public bool Disabled { get; init; }
        }

        /// <summary>
        /// Kind comes from ParsePlanTier, and Message is the server text or the synthesized status
        /// message.
        /// </summary>
        public sealed record LicenseError(PlanTier Kind, string Message);

        public enum PlanTier
        {
            Personal = 0,
            Standard = 1,
            Professional = 2,
            Unknown = 3
        }
    }
}
