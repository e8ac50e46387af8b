/*
 * Edits the user's JSON config file in place. Each public method loads the whole file into a
 * mutable JsonObject, changes one part of it (the default model, one model entry, the model list
 * from a catalog, or one provider entry) and writes the full document back. One static semaphore
 * serialises these load-modify-write cycles within the process, so concurrent calls do not drop
 * each other's changes. Loading tolerates a missing, blank or unparsable file by starting from an
 * empty object, and keys this class never touches survive as loaded. Model entries are matched by
 * Id, ignoring case.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using CyvaZa.Core.Providers;

namespace CyvaZa.Core.Config
{
    public static class UserConfigWriter
    {
        /// <summary>
        /// With an initial and maximum count of 1, this acts as an async mutex. Every public method
        /// takes it before loading and releases it in finally, and the Core sync helper relies on
        /// its caller already holding it.
        /// </summary>
        private static readonly SemaphoreSlim s_write_gate = new(1, 1);

        public static async Task SetDefaultModelAsync(string model_id, CancellationToken ct)
        {
            // Validation runs before the gate, so a bad id throws without waiting on the gate or
            // touching the file.
            if (string.IsNullOrWhiteSpace(model_id))
            {
                throw new ArgumentException("Model id must not be empty.", nameof(model_id));
            }

            // If the token cancels here, WaitAsync throws before the try, so the finally's Release
            // runs only after the gate was really acquired.
            await s_write_gate.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                string config_path = ConfigPaths.UserConfigFile;
                JsonObject config = await LoadOrCreateAsync(config_path, ct).ConfigureAwait(false);

                config["DefaultModel"] = model_id;

                // The id splits at most once, at the first slash. For example, "p/m/v" gives
                // provider "p" and rest "m/v". An id with no slash, or one starting with a slash,
                // leaves any existing DefaultProvider unchanged.
                string[] parts = model_id.Split('/', 2);

                if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0]))
                {
                    config["DefaultProvider"] = parts[0];
                }

                await WriteConfigAsync(config_path, config, ct).ConfigureAwait(false);
            }
            finally
            {
                _ = s_write_gate.Release();
            }
        }

        /// <summary>
        /// A matching entry is replaced wholesale, so extra keys it carried are lost; an unmatched
        /// model is appended at the end.
        /// </summary>
        public static async Task UpsertModelAsync(ModelInfo model, CancellationToken ct)
        {
            await s_write_gate.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                string config_path = ConfigPaths.UserConfigFile;
                JsonObject config = await LoadOrCreateAsync(config_path, ct).ConfigureAwait(false);
                JsonArray models = EnsureModelsArray(config);
                int existing_index = FindModelIndex(models, model.Id);
                JsonObject json_entry = ModelInfoToJson(model);

                if (existing_index >= 0)
                {
                    models[existing_index] = json_entry;
                }
                else
                {
                    models.Add(json_entry);
                }

                await WriteConfigAsync(config_path, config, ct).ConfigureAwait(false);
            }
            finally
            {
                _ = s_write_gate.Release();
            }
        }

        public static async Task SyncModelsFromCatalogAsync(IReadOnlyList<ModelInfo> catalog_models, CancellationToken ct)
        {
            await s_write_gate.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                await SyncModelsFromCatalogCoreAsync(catalog_models, ct).ConfigureAwait(false);
            }
            finally
            {
                _ = s_write_gate.Release();
            }
        }

        /// <summary>
        /// Merges a catalog into the Models array in two passes. The first pass refreshes or
        /// appends each catalog model. The second disables ProviderApi entries whose provider the
        /// catalog covers but whose id it no longer lists.
        /// </summary>
        private static async Task SyncModelsFromCatalogCoreAsync(
            IReadOnlyList<ModelInfo> catalog_models,
            CancellationToken ct)
        {
            string config_path = ConfigPaths.UserConfigFile;
            JsonObject config = await LoadOrCreateAsync(config_path, ct).ConfigureAwait(false);
            JsonArray models = EnsureModelsArray(config);

            // Both sets ignore case, matching FindModelIndex. A provider is the text before an
            // id's first slash, and ids without a slash add none. For example, ids "p/a", "p/b"
            // and "c" give the provider set {p}.
            HashSet<string> catalog_ids = new(
                catalog_models.Select(m => m.Id),
                StringComparer.OrdinalIgnoreCase);

            HashSet<string> catalog_providers = new(
                catalog_models
                    .Select(m => m.Id.Contains('/') ? m.Id[..m.Id.IndexOf('/')] : "")
                    .Where(p => p.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            foreach (ModelInfo catalog_model in catalog_models)
            {
                int existing_index = FindModelIndex(models, catalog_model.Id);

                if (existing_index >= 0)
                {
                    JsonObject existing = models[existing_index]!.AsObject();
                    string? existing_source = existing["Source"]?.GetValue<string>();

                    // Entries marked UserConfig are never overwritten by the catalog. Any other
                    // Source, including a missing one, is refreshed.
                    if (!string.Equals(existing_source, nameof(ModelInfoSource.UserConfig), StringComparison.OrdinalIgnoreCase))
                    {
                        JsonObject refreshed = ModelInfoToJson(catalog_model);

                        // Keys the old entry has but the fresh JSON lacks are carried over, such
                        // as a cost the catalog left unset or keys this class never writes. Id and
                        // IsEnabled always come from the catalog, because ModelInfoToJson always
                        // writes them.
                        foreach (var kvp in existing)
                        {
                            if (!refreshed.ContainsKey(kvp.Key) && kvp.Value is not null)
                            {
                                // The value is cloned through a JSON round trip because a JsonNode
                                // can have only one parent. Assigning kvp.Value directly would
                                // throw while it still belongs to the old entry.
                                refreshed[kvp.Key] = JsonNode.Parse(kvp.Value.ToJsonString());
                            }
                        }

                        models[existing_index] = refreshed;
                    }

                    continue;
                }

                // Catalog models not already present are appended, so existing entries keep their
                // order.
                models.Add(ModelInfoToJson(catalog_model));
            }

            for (int i = 0; i < models.Count; i++)
            {
                JsonObject? entry = models[i]?.AsObject();

                if (entry is null)
                {
                    continue;
                }

                string? entry_id = entry["Id"]?.GetValue<string>();

                if (string.IsNullOrEmpty(entry_id))
                {
                    continue;
                }

                string? source = entry["Source"]?.GetValue<string>();

                // Only ProviderApi entries can be disabled here. User and built-in entries stay as
                // they are, whatever the catalog lists.
                if (!string.Equals(source, nameof(ModelInfoSource.ProviderApi), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string provider = entry_id.Contains('/') ? entry_id[..entry_id.IndexOf('/')] : "";

                if (provider.Length == 0)
                {
                    continue;
                }

                // Entries whose provider is absent from this catalog are left alone, so syncing
                // one provider does not disable another's models. For example, a catalog holding
                // only "p/a" disables "p/b" but not "q/c".
                if (!catalog_providers.Contains(provider))
                {
                    continue;
                }

                if (!catalog_ids.Contains(entry_id))
                {
                    // The entry is disabled rather than deleted, so it keeps its keys. A later
                    // sync that lists it again refreshes it and takes IsEnabled from the catalog.
                    entry["IsEnabled"] = false;
                }
            }

            // The file is rewritten even when neither pass changed anything.
            await WriteConfigAsync(config_path, config, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The whole provider object under Name is replaced, so stored keys that
        /// ProviderConfigToJson does not produce are dropped.
        /// </summary>
        public static async Task UpsertProviderAsync(ProviderConfig provider, CancellationToken ct)
        {
            await s_write_gate.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                string config_path = ConfigPaths.UserConfigFile;
                JsonObject config = await LoadOrCreateAsync(config_path, ct).ConfigureAwait(false);
                JsonObject providers = EnsureProvidersObject(config);

                JsonObject provider_json = ProviderConfigToJson(provider);
                providers[provider.Name] = provider_json;

                await WriteConfigAsync(config_path, config, ct).ConfigureAwait(false);
            }
            finally
            {
                _ = s_write_gate.Release();
            }
        }

        public static async Task RemoveProviderAsync(string instance_key, CancellationToken ct)
        {
            await s_write_gate.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                string config_path = ConfigPaths.UserConfigFile;
                JsonObject config = await LoadOrCreateAsync(config_path, ct).ConfigureAwait(false);

                if (config["Providers"] is JsonObject providers)
                {
                    // Removing a key that is absent, or finding no Providers object, is not an
                    // error, and the file is still rewritten.
                    _ = providers.Remove(instance_key);
                }

                await WriteConfigAsync(config_path, config, ct).ConfigureAwait(false);
            }
            finally
            {
                _ = s_write_gate.Release();
            }
        }

        private static JsonObject EnsureProvidersObject(JsonObject root)
        {
            // A Providers value of any JSON type other than object is replaced by a new empty
            // object.
            if (root["Providers"] is JsonObject existing)
            {
                return existing;
            }

            JsonObject providers = new();
            root["Providers"] = providers;

            return providers;
        }

        /// <summary>
        /// Name is not written here; it is the key under Providers. Only non-null properties are
        /// emitted, so a property that is null on upsert disappears from the stored entry.
        /// </summary>
        private static JsonObject ProviderConfigToJson(ProviderConfig config)
        {
            JsonObject json = new();

            if (config.Type is not null)
            {
                json["Type"] = config.Type;
            }

            if (config.ApiKey is not null)
            {
                json["ApiKey"] = config.ApiKey;
            }

            if (config.ApiKeyEnvVar is not null)
            {
                json["ApiKeyEnvVar"] = config.ApiKeyEnvVar;
            }

            if (config.Endpoint is not null)
            {
                json["Endpoint"] = config.Endpoint;
            }

            if (config.FoundryResource is not null)
            {
                json["FoundryResource"] = config.FoundryResource;
            }

            if (config.FoundryApiKey is not null)
            {
                json["FoundryApiKey"] = config.FoundryApiKey;
            }

            if (config.FoundryApiKeyEnvVar is not null)
            {
                json["FoundryApiKeyEnvVar"] = config.FoundryApiKeyEnvVar;
            }

            return json;
        }

        private static JsonArray EnsureModelsArray(JsonObject root)
        {
            // As with providers, a Models value that is not an array is replaced by a new empty
            // array.
            if (root["Models"] is JsonArray existing)
            {
                return existing;
            }

            JsonArray models = [];

            root["Models"] = models;

            return models;
        }

        /// <summary>
        /// A linear scan that returns the first index whose Id equals model_id ignoring case, or
        /// -1. Null elements and entries without an Id never match.
        /// </summary>
        private static int FindModelIndex(JsonArray array, string model_id)
        {
            for (int i = 0; i < array.Count; i++)
            {
                string? id = array[i]?.AsObject()["Id"]?.GetValue<string>();

                if (string.Equals(id, model_id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Emits Id, IsEnabled and only the optional values that are set. Unset capabilities and
        /// costs are left out rather than written as null.
        /// </summary>
        private static JsonObject ModelInfoToJson(ModelInfo model)
        {
            JsonObject json = new()
            {
                ["Id"] = model.Id,
            };

            if (model.ContextWindowTokens.HasValue)
            {
                json["ContextWindowTokens"] = model.ContextWindowTokens.Value;
            }

            if (model.MaxOutputTokens.HasValue)
            {
                json["MaxOutputTokens"] = model.MaxOutputTokens.Value;
            }

            if (model.SupportsVision.HasValue)
            {
                json["SupportsVision"] = model.SupportsVision.Value;
            }

            if (model.SupportsThinking.HasValue)
            {
                json["SupportsThinking"] = model.SupportsThinking.Value;
            }

            if (model.SupportsToolCalls.HasValue)
            {
                json["SupportsToolCalls"] = model.SupportsToolCalls.Value;
            }

            if (model.SupportsStreaming.HasValue)
            {
                json["SupportsStreaming"] = model.SupportsStreaming.Value;
            }

            if (model.InputTokenCostPer1M.HasValue)
            {
                json["InputTokenCostPer1M"] = model.InputTokenCostPer1M.Value;
            }

            if (model.OutputTokenCostPer1M.HasValue)
            {
                json["OutputTokenCostPer1M"] = model.OutputTokenCostPer1M.Value;
            }

            // Hardcoded (built-in catalog) is written by leaving Source out. In this file a missing Source
            // matches neither UserConfig nor ProviderApi.
            if (model.Source != ModelInfoSource.Hardcoded)
            {
                json["Source"] = model.Source.ToString();
            }

            // IsEnabled is always written, so a catalog refresh resets an entry that was disabled
            // by hand.
            json["IsEnabled"] = model.IsEnabled;

            return json;
        }

        private static async Task WriteConfigAsync(string path, JsonObject root, CancellationToken ct)
        {
            string? dir = Path.GetDirectoryName(path);

            // The config directory is created on the first write, when it does not exist yet.
            if (dir is not null && !Directory.Exists(dir))
            {
                _ = Directory.CreateDirectory(dir);
            }

            string serialized = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

            // The output is indented and ends with a newline. Keys and values come from the loaded
            // document plus the edits made to it.
            await File.WriteAllTextAsync(path, serialized + "\n", ct).ConfigureAwait(false);
        }

        private static async Task<JsonObject> LoadOrCreateAsync(string path, CancellationToken ct)
        {
            // A missing file is not an error; callers then build the config from an empty object.
            if (!File.Exists(path))
            {
                return new JsonObject();
            }

            try
            {
                string json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(json))
                {
                    return new JsonObject();
                }

                // Comments and trailing commas are accepted so hand-edited files still load.
                // Skipped comments are gone from the next write.
                var options = new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                };

                // Valid JSON that is not an object, such as an array, also yields an empty object.
                return JsonNode.Parse(json, documentOptions: options) is JsonObject root
                    ? root
                    : new JsonObject();
            }
            catch (JsonException)
            {
                // The unparsable file is copied to path.bak, replacing any earlier backup, before
                // the empty object is returned for the caller to write over the original.
                File.Copy(path, path + ".bak", overwrite: true);

                return new JsonObject();
            }
        }
    }
}
