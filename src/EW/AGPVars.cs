namespace EW { public static class AGPVars {} }
