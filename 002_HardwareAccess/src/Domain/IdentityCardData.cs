namespace HardwareAccess.Domain
{
    /// <summary>
    /// Class that is used to hold the data read from the identity card.
    /// </summary>
    public class IdentityCardData
    {
        public string FamilyName { get; set; }
        public string OtherNames { get; set; }
        public bool IsNameValid { get; set; }
        public string IdentityNumber { get; set; }//CNP
        public bool IsIdentityNumberValid { get; set; }
        public string CardSeries { get; set; }
        public string CardNumber { get; set; }

        public override string ToString()
        {
            // The labels are fixed Romanian text, and IsNameValid is not part of the output.
            return string.Format("Nume: {0} {1}, CNP: {2}, Valid: {3}, CI: {4} {5}\n",
                FamilyName, OtherNames, IdentityNumber, IsIdentityNumberValid, CardSeries, CardNumber);
        }
    }
}
