name = "Base";
