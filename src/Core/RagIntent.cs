namespace QwenAPI.Core
{
    /// <summary>
    /// One SDK item that the model asks for in its JSON: the name, its kind ("Class", "Struct",
    /// "Method"...) and what it is used for.
    /// </summary>
    public class RagIntent
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Usage { get; set; }
    }
}
