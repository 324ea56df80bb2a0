// Stands in for a product template script (plain stand-in): the project-level application script.
var project = "<!--##=PROJ.ProjVar##-->";
