/*
 * Serializable tree node with a title, selection flag, children and a data string, carried as
 * Base64 of UTF-8 JSON. Serialize encodes the whole subtree with the shared basic options.
 * Deserialize reverses that and never throws: invalid Base64 or JSON yields a fresh empty node.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Braritro.Shared.Json;

namespace Braritro.Shared.Models
{
    public class DataSelectModel
    {
        public string Title { get; set; } = string.Empty;
        public bool Selected { get; set; }
        public List<DataSelectModel> Children { get; set; } = new List<DataSelectModel>();
        public string Data { get; set; } = string.Empty;


        public string Serialize()
        {
            var data = JsonSerializer.Serialize(this, Json.Options.Basic);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
        }

        public static DataSelectModel Deserialize(string base64)
        {
            DataSelectModel? data = null;
            try
            {
                var bin = Convert.FromBase64String(base64);
                data = JsonSerializer.Deserialize<DataSelectModel>(Encoding.UTF8.GetString(bin), Json.Options.Basic);
            }
            catch
            {
            }
            // The JSON text "null" deserializes to null, which is also replaced with an empty
            // node.
            if (data == null)
            {
                data = new DataSelectModel();
            }
            return data;
        }
    }
}
