/*
 * Stand-in for FTDI's D2XX driver (libftd2xx.so) and for the one cable behind it, so that the
 * firmware initializer runs without either. It exports only the D2XX functions that
 * src/CableInterface/FTDIInterface.cs declares, with their real signatures; FT_ListDevices only
 * counts the devices, as FT_LIST_NUMBER_ONLY asks.
 *
 * The cable's memory lives in the file named by CABLE_MEMORY_FILE; with that variable unset no
 * cable is attached. A missing file is a new cable: all 0xFF, not in boot mode. The file holds:
 *   0..19   key packet: 16 key bytes, then the serial number (high byte first)
 *   20      boot-mode flag (1 in boot mode)
 *   21..    flash, device addresses 0x2000 to 0xE7FF
 * Commands, one FT_Write each, answered through FT_Read:
 *   'S'                                           -> the serial number, 4 bytes
 *   'K' + key packet                              -> ACK; stores the packet
 *   'E'                                           -> ACK; erases the flash to 0xFF
 *   'W' + address (high byte first) + 128 bytes   -> ACK; writes the block into the flash
 * Anything else, or a block outside the flash, is answered NAK. In CBUS bit-bang mode, CBUS0 is
 * the reset line (driven low, it holds the cable in reset) and CBUS1 the boot line: releasing
 * reset restarts the cable, into boot mode while CBUS1 is driven high.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned int DWORD;
typedef unsigned int FT_STATUS;
typedef void *FT_HANDLE;

#define FT_OK 0
#define FT_DEVICE_NOT_FOUND 2
#define FT_BITMODE_CBUS_BITBANG 0x20
#define ACK 0x06
#define NAK 0x15
#define PACKET_SIZE 20
#define BLOCK_SIZE 128
#define FLASH_START 0x2000
#define FLASH_SIZE 0xC800

static struct
{
	unsigned char packet[PACKET_SIZE];
	unsigned char bootMode;
	unsigned char flash[FLASH_SIZE];
} memory;

static unsigned char answer[4];
static DWORD answerLength;
static int resetHeld;

static void saveMemory(void)
{
	FILE *file = fopen(getenv("CABLE_MEMORY_FILE"), "wb");
	if(file != NULL)
	{
		fwrite(&memory, sizeof memory, 1, file);
		fclose(file);
	}
}

FT_STATUS FT_ListDevices(void *pArg1, void *pArg2, DWORD Flags)
{
	*(DWORD *)pArg1 = getenv("CABLE_MEMORY_FILE") != NULL;
	return FT_OK;
}

FT_STATUS FT_Open(int deviceNumber, FT_HANDLE *pHandle)
{
	const char *name = getenv("CABLE_MEMORY_FILE");
	FILE *file;
	if(name == NULL || deviceNumber != 0)
	{
		return FT_DEVICE_NOT_FOUND;
	}
	file = fopen(name, "rb");
	if(file == NULL || fread(&memory, sizeof memory, 1, file) != 1)
	{
		memset(&memory, 0xFF, sizeof memory);
		memory.bootMode = 0;
	}
	if(file != NULL)
	{
		fclose(file);
	}
	answerLength = 0;
	*pHandle = &memory;
	return FT_OK;
}

FT_STATUS FT_Close(FT_HANDLE ftHandle)
{
	return FT_OK;
}

FT_STATUS FT_Write(FT_HANDLE ftHandle, void *lpBuffer, DWORD dwBytesToWrite, DWORD *lpdwBytesWritten)
{
	unsigned char *command = lpBuffer;
	unsigned int address = dwBytesToWrite == 3 + BLOCK_SIZE ? command[1] << 8 | command[2] : 0;
	answer[0] = ACK;
	answerLength = 1;
	if(command[0] == 'S' && dwBytesToWrite == 1)
	{
		memcpy(answer, memory.packet + 16, 4);
		answerLength = 4;
	}
	else if(command[0] == 'K' && dwBytesToWrite == 1 + PACKET_SIZE)
	{
		memcpy(memory.packet, command + 1, PACKET_SIZE);
	}
	else if(command[0] == 'E' && dwBytesToWrite == 1)
	{
		memset(memory.flash, 0xFF, FLASH_SIZE);
	}
	else if(command[0] == 'W' && address >= FLASH_START && address + BLOCK_SIZE <= FLASH_START + FLASH_SIZE)
	{
		memcpy(memory.flash + address - FLASH_START, command + 3, BLOCK_SIZE);
	}
	else
	{
		answer[0] = NAK;
	}
	saveMemory();
	*lpdwBytesWritten = dwBytesToWrite;
	return FT_OK;
}

FT_STATUS FT_Read(FT_HANDLE ftHandle, void *lpBuffer, DWORD dwBytesToRead, DWORD *lpdwBytesReturned)
{
	*lpdwBytesReturned = dwBytesToRead < answerLength ? dwBytesToRead : answerLength;
	memcpy(lpBuffer, answer, *lpdwBytesReturned);
	answerLength = 0;
	return FT_OK;
}

FT_STATUS FT_SetBitMode(FT_HANDLE ftHandle, unsigned char ucMask, unsigned char ucEnable)
{
	int cbus = ucEnable == FT_BITMODE_CBUS_BITBANG;
	int resetLow = cbus && (ucMask & 0x11) == 0x10;
	if(resetHeld && !resetLow)
	{
		memory.bootMode = cbus && (ucMask & 0x22) == 0x22;
		saveMemory();
	}
	resetHeld = resetLow;
	return FT_OK;
}
