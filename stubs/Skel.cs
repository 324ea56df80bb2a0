namespace pridario { public class ewSQL {} public class ewSQLTables {} public class ewSQLTable {} public class ewSQLFields {} public class ewSQLField {} }
namespace velriRio { public class Progress{} public class Unzipper{} public class MappingForm{} public enum enumOverwriteModes{omAlways} }
namespace ewconvert.EWConverter { public class Converter{} }
