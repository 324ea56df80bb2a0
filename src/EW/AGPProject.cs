namespace EW {
public partial class AGPProject { public class AGProperty {} }
public class AGPMenus {}
public class AGPMenu {}
public class AGPMasterDetail {}
public class AGPRelation {}
public class AGPCustomScript {}
public class AGPLanguage { public class AGTablePhrase {} }
public class AGPLanguagePhrases {}
public class AGPLocale {}
public class AGPAppSetting {}
public class AGProjectCommit {}
}
