namespace EW { public class AGPCache {} }
