/*
 * Holds a chat reply's text and its reported total token count.
 */
namespace QwenAPI.Core
{
    public class ApiResult
    {
        public string Content { get; set; }
        public int TotalTokens { get; set; }
    }
}
