namespace EW {
public class AGPExtension { public class AGExtProperties {} public class AGExtProperty {} }
public class AGPExtensions {}
public class AGPExtProj {}
public class AGPExtDb {}
public class AGPExtTable {}
public class AGPExtField {}
}
