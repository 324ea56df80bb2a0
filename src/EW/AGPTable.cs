namespace EW {
public class AGPTable {}
public class AGPTables {}
public class AGPLinkTable {}
}
