namespace Brinevex.Pos.Core.Validation
{
    public class ValidationResult
    {
        /// <summary>
        /// The validated item.
        /// </summary>
        public object Data { get; set; }

        public bool IsValid { get; set; }

        /// <summary>
        /// The title of the failed rule.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// What failed, naming the members.
        /// </summary>
        public string Message { get; set; }
    }
}
