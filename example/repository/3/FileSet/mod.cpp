name = "Radio";
