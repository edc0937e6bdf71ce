// Stand-in for SimpleJSON, the JSON library that Unity projects copy in (no registry serves it).
// Only the JSONNode members that the SDK calls, over System.Text.Json.
using System.Text.Json;

namespace SimpleJSON
{
    public class JSONNode
    {
        readonly JsonElement m_element;
        readonly bool m_exists;

        JSONNode(JsonElement element, bool exists)
        {
            m_element = element;
            m_exists = exists;
        }

        public static JSONNode Parse(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return new JSONNode(doc.RootElement.Clone(), true);
            }
        }

        // A missing index or key gives an empty node whose Count is 0.
        public JSONNode this[int index]
        {
            get
            {
                if (m_exists && m_element.ValueKind == JsonValueKind.Array && index >= 0 && index < m_element.GetArrayLength())
                {
                    return new JSONNode(m_element[index], true);
                }
                return new JSONNode(default, false);
            }
        }

        public JSONNode this[string key]
        {
            get
            {
                if (m_exists && m_element.ValueKind == JsonValueKind.Object && m_element.TryGetProperty(key, out JsonElement value))
                {
                    return new JSONNode(value, true);
                }
                return new JSONNode(default, false);
            }
        }

        public int Count
        {
            get
            {
                return m_exists && m_element.ValueKind == JsonValueKind.Array ? m_element.GetArrayLength() : 0;
            }
        }

        // The text of a string value, the JSON text of any other value, null for a missing one.
        string Value
        {
            get
            {
                if (!m_exists || m_element.ValueKind == JsonValueKind.Null)
                {
                    return null;
                }
                return m_element.ValueKind == JsonValueKind.String ? m_element.GetString() : m_element.GetRawText();
            }
        }

        public static bool operator ==(JSONNode node, string value)
        {
            string text = ReferenceEquals(node, null) ? null : node.Value;
            return text == value;
        }

        public static bool operator !=(JSONNode node, string value)
        {
            return !(node == value);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
