// Stand-in for the Wii player package's main.cpp
