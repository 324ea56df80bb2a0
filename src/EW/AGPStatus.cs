namespace EW { public class AGPStatus {} }
