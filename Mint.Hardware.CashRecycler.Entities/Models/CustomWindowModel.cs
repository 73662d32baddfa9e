/*
 * Request for a window, passed to Actions.OnOpenCustomWindow; the flags say whether an answer or
 * authorization is required.
 */
using Mint.Hardware.CashRecycler.Entities.Enums;

namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class CustomWindowModel
    {
        public string Caption { get; set; }
        public string Text { get; set; }
        public string Reason { get; set; }
        public CustomWindowInputType Type { get; set; }
        public bool AnswerRequired { get; set; }
        public bool AuthorizationRequired { get; set; }
    }
}
