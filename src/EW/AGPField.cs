namespace EW { public class AGPField {} }
