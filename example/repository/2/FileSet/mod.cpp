name = "Members";
