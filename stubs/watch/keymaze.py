#!/usr/bin/env python3
"""Montre KeyMaze de remplacement (stand-in) : un appareil n'est pas refait ici.

Crée un pseudo-terminal, le lie à /dev/ttyUSB0 (ou au chemin donné), lit les trames de l'hôte
(02, longueur haute, longueur basse, données, checksum = XOR des octets de longueur et des données)
et répond à chacune par la réponse suivante que le fichier donné liste pour sa commande (le premier
octet des données). Des requêtes consécutives de même commande parcourent ses réponses, la dernière
se répète ; une autre commande reprend ses réponses à la première. Chaque trame est affichée.

Fichier des réponses : une ligne par réponse, "COMMANDE: OCTETS" en hexa ; # commente.
Usage : keymaze.py REPONSES.txt [/dev/ttyUSB0]
"""
import os
import signal
import sys
import tty
from functools import reduce


def lire_reponses(chemin):
    reponses = {}
    for ligne in open(chemin):
        ligne = ligne.split('#')[0].strip()
        if ligne:
            commande, octets = ligne.split(':')
            reponses.setdefault(int(commande, 16), []).append(bytes.fromhex(octets))
    return reponses


def hexa(octets):
    return ' '.join('%02X' % o for o in octets)


def lire(fd, n):
    octets = b''
    while len(octets) < n:
        octets += os.read(fd, n - len(octets))
    return octets


def main():
    reponses = lire_reponses(sys.argv[1])
    lien = sys.argv[2] if len(sys.argv) > 2 else '/dev/ttyUSB0'

    maitre, esclave = os.openpty()
    tty.setraw(esclave)  # l'esclave reste ouvert : le port peut être fermé puis rouvert par l'hôte
    if os.path.islink(lien):
        os.remove(lien)
    os.symlink(os.ttyname(esclave), lien)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print('montre prête sur %s -> %s' % (lien, os.ttyname(esclave)), flush=True)

    derniere, rang = None, 0
    try:
        while True:
            if lire(maitre, 1) != b'\x02':
                continue
            entete = lire(maitre, 2)
            donnees = lire(maitre, entete[0] << 8 | entete[1])
            checksum = lire(maitre, 1)[0]
            print('reçu   : ' + hexa(b'\x02' + entete + donnees + bytes([checksum])), flush=True)
            if reduce(lambda a, b: a ^ b, entete + donnees) != checksum:
                print('checksum faux : pas de réponse', flush=True)
                continue
            commande = donnees[0]
            rang = rang + 1 if commande == derniere else 0
            derniere = commande
            liste = reponses.get(commande)
            if not liste:
                print('pas de réponse pour %02X' % commande, flush=True)
                continue
            reponse = liste[min(rang, len(liste) - 1)]
            os.write(maitre, reponse)
            print('envoyé : ' + hexa(reponse), flush=True)
    finally:
        if os.path.islink(lien):
            os.remove(lien)


if __name__ == '__main__':
    main()
