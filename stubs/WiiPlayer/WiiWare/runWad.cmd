rem Stand-in for the Wii player package's runWad.cmd
