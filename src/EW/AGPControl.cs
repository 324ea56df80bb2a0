namespace EW {
public class AGPControl {}
public class AGPSession {}
public class AGControlItems {}
public class AGControlItem {}
}
