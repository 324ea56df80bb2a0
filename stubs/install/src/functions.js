// Stands in for the product's system code module (the "syscode" file in the install's src folder,
// which CreateSyscodeFile copies into the generation cache for the generator scripts). Plain
// stand-in: it only names itself.
module.exports = { module: "syscode" };
