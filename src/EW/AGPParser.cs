namespace EW { public class AGPParser { public enum AGBlockType { Content } } }
