// Stand-in for the Wii player package's Unity.cpp
