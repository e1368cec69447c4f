/*
 * Stand-in for the two INI functions of Windows' kernel32 that IniFiles imports, built off Windows
 * into libkernel32.so beside GameUpdater.exe (see src/GameUpdater.csproj). Strings are ANSI, as
 * Mono marshals them. Section and key names match without regard to case; spaces around names
 * and values are trimmed.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *load(const char *file)
{
	FILE *f = fopen(file, "rb");
	char *text;
	long len;
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	len = ftell(f);
	fseek(f, 0, SEEK_SET);
	text = malloc(len + 1);
	text[fread(text, 1, len, f)] = 0;
	fclose(f);
	return text;
}

static char *trim(char *s)
{
	char *e;
	while (isspace((unsigned char)*s))
		s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = 0;
	return s;
}

/* 1 for a "[name]" line, 2 for a "name=value" line, else 0; name and value trimmed in place. */
static int parse(char *line, char **name, char **value)
{
	char *s = trim(line), *p;
	if (*s == '[' && (p = strchr(s, ']'))) {
		*p = 0;
		*name = trim(s + 1);
		return 1;
	}
	if ((p = strchr(s, '='))) {
		*p = 0;
		*name = trim(s);
		*value = trim(p + 1);
		return 2;
	}
	return 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
	char *text = load(file), *line, *next, *name, *value, *found = NULL;
	int type, inSection = 0, len;
	for (line = text; line && *line && !found; line = next) {
		next = strchr(line, '\n');
		if (next)
			*next++ = 0;
		else
			next = line + strlen(line);
		type = parse(line, &name, &value);
		if (type == 1)
			inSection = !strcasecmp(name, section);
		else if (type == 2 && inSection && !strcasecmp(name, key))
			found = value;
	}
	if (!found)
		found = def ? (char *)def : "";
	len = strlen(found);
	if (len > size - 1)
		len = size - 1;
	memcpy(buffer, found, len);
	buffer[len] = 0;
	free(text);
	return len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
	char *text = load(file), *line, *next, *copy, *name, *val;
	int type, inSection = 0, seen = 0, done = 0;
	FILE *out = fopen(file, "wb");
	if (!out) {
		free(text);
		return 0;
	}
	for (line = text; line && *line; line = next) {
		next = strchr(line, '\n');
		next = next ? next + 1 : line + strlen(line);
		copy = strndup(line, next - line);
		type = parse(copy, &name, &val);
		if (type == 1 && inSection && !done) {
			fprintf(out, "%s=%s\n", key, value);
			done = 1;
		}
		if (type == 1)
			seen |= inSection = !strcasecmp(name, section);
		if (type == 2 && inSection && !done && !strcasecmp(name, key)) {
			fprintf(out, "%s=%s\n", key, value);
			done = 1;
		} else
			fwrite(line, 1, next - line, out);
		free(copy);
	}
	if (!done) {
		if (text && *text && text[strlen(text) - 1] != '\n')
			fputc('\n', out);
		if (!seen)
			fprintf(out, "[%s]\n", section);
		fprintf(out, "%s=%s\n", key, value);
	}
	free(text);
	return fclose(out) == 0;
}
