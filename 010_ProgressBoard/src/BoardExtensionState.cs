/*
 * Stores typed state objects as JSON elements in a board's AdditionalData dictionary under a
 * string key, and reads them back.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ProgressBoard
{
    internal static class BoardExtensionState
    {
        public static T ReadExtension<T>(BoardData board, string key) where T : new()
        {
            ArgumentNullException.ThrowIfNull(board);
            // A missing dictionary, a missing key, JSON null or malformed JSON all yield a fresh
            // new T(); exceptions other than JsonException propagate.
            if (board.AdditionalData is not null
                && board.AdditionalData.TryGetValue(key, out JsonElement value))
            {
                try
                {
                    return JsonSerializer.Deserialize<T>(value) ?? new T();
                }
                catch (JsonException)
                {
                }
            }
            return new T();
        }

        public static void WriteExtension<T>(BoardData board, string key, T state)
        {
            ArgumentNullException.ThrowIfNull(board);
            ArgumentNullException.ThrowIfNull(state);
            // The dictionary is created on first write with ordinal key comparison, and an
            // existing entry under the key is overwritten.
            board.AdditionalData ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            board.AdditionalData[key] = JsonSerializer.SerializeToElement(state);
        }
    }
}
