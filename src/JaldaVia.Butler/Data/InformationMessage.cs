/*
 * Carries a single free-text message.
 */
namespace PriroRia.Data
{
    public class InformationMessage
    {
        public string Message { get; set; }
    }
}
