rem Stand-in for the Wii player package's stop.cmd
