radio_volume = 0.8;
